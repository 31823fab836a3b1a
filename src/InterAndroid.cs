/*
 * Provides the Android implementation of IAdverts, registered with the Xamarin.Forms dependency
 * service, which builds and loads an interstitial ad each time ShowInter is called.
 */
using Android.App;
using Android.Gms.Ads;
using RunToRace.Adverts;

[assembly: Xamarin.Forms.Dependency(typeof(RunToRace.Droid.InterAndroid))]
namespace RunToRace.Droid
{
    public class InterAndroid : IAdverts
    {
        InterstitialAd AdInterstitial;
        AdRequest.Builder requestBuilder;

        public void ShowInter()
        {
            // The builder is created once and kept, so the test devices are added only on the
            // first call and later requests reuse them.
            if (requestBuilder == null)
            {
                requestBuilder = new AdRequest.Builder();

                requestBuilder.AddTestDevice("C5C2B9896294DB356CDE85DAFB31E3FB");
                requestBuilder.AddTestDevice("6A9FDF35EF170210F328313861482284");
                requestBuilder.AddTestDevice("F3CA09981B010302E3DC69BC7AD0A985");
            }

            // Each call creates a new interstitial and listener, replacing the one previously held
            // in the field.
            AdInterstitial = new InterstitialAd(Application.Context)
            {
                AdUnitId = Constants.InterId
            };

            AdInterstitialListener listener = new AdInterstitialListener(AdInterstitial);
            listener.AdLoaded = () =>
            {
            };

            listener.AdClosed = () =>
            {
            };

            listener.AdFailed = () =>
            {
            };

            // The listener is attached before LoadAd so its callbacks are in place for this load.
            AdInterstitial.AdListener = listener;
            AdInterstitial.LoadAd(requestBuilder.Build());
        }
    }
}
