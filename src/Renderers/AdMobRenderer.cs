/*
 * Renders the shared AdmobControl on Android as a native AdMob smart banner. When Xamarin.Forms
 * attaches an element, OnElementChanged builds the AdView once and loads an ad request. The
 * request is personalized or not depending on the element's PersonalizedAds flag. It then sets the
 * element's height from the screen height in density-independent pixels, so the layout reserves
 * room for the banner.
 */
using Android.Content;
using Android.Gms.Ads;
using Android.OS;
using RunToRace.Adverts;
using RunToRace.Droid.Renderers;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Class = Java.Lang.Class;

[assembly: ExportRenderer(typeof(AdmobControl), typeof(AdMobRenderer))]
namespace RunToRace.Droid.Renderers
{
    /// <summary>
    /// AdMob banner renderer for the AdmobControl
    /// </summary>
    public class AdMobRenderer : ViewRenderer<AdmobControl, AdView>
    {
        public AdMobRenderer(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// Gets the height of the AdSize.SmartBanner banner.
        /// </summary>
        /// <returns>The banner height.</returns>
        private int GetSmartBannerDpHeight()
        {
            // Pixels divided by density gives dp; for example, 1920 px at density 3.0 is 640 dp,
            // which passes the 400 check and matches the 720 band, returning 62.
            var screenHeightDp = Resources.DisplayMetrics.HeightPixels / Resources.DisplayMetrics.Density;

            if (screenHeightDp <= 400)
                return 40;
            if (screenHeightDp <= 720)
                return 62;

            return 102;
        }

        protected override void OnElementChanged(ElementChangedEventArgs<AdmobControl> e)
        {
            base.OnElementChanged(e);

            // The AdView is created only when no native control exists yet, so later element
            // changes keep the existing banner.
            if (Control == null)
            {
                AdView adView = new AdView(Context)
                {
                    AdSize = AdSize.SmartBanner,
                    AdUnitId = Element.AdUnitId
                };

                var requestbuilder = new AdRequest.Builder();

                // Only a value equal to true requests personalized ads; anything else takes the
                // non-personalized branch.
                if(Element.PersonalizedAds == true)
                    adView.LoadAd(requestbuilder.Build());
                else
                {
                    Bundle extra = new Bundle();
                    // The npa extra set to 1, passed through the AdMob adapter class, marks the
                    // request as non-personalized.
                    extra.PutString("npa", "1");

                    adView.LoadAd(requestbuilder.AddNetworkExtrasBundle(Class.FromType(typeof(Google.Ads.Mediation.Admob.AdMobAdapter)), extra)
                              .Build());
                }

                // The smart banner's height varies with screen size, so the Forms element is sized
                // from the same dp bands.
                e.NewElement.HeightRequest = GetSmartBannerDpHeight();

                SetNativeControl(adView);
            }
        }
    }
}
