/*
 * Forwards an interstitial ad's events to optional callbacks that the caller sets. Loading shows
 * the ad at once and then calls AdLoaded, while closing and failing to load call AdClosed and
 * AdFailed. Any callback left unset is skipped.
 */
using System;
using Android.Gms.Ads;

namespace RunToRace.Droid
{
    /// <summary>
    /// Shows the interstitial once it has loaded, and tells the caller what happened to it.
    /// </summary>
    public class AdInterstitialListener : AdListener
    {
        readonly InterstitialAd ad;

        public Action AdLoaded { get; set; }
        public Action AdClosed { get; set; }
        public Action AdFailed { get; set; }

        public AdInterstitialListener(InterstitialAd ad)
        {
            this.ad = ad;
        }

        public override void OnAdLoaded()
        {
            base.OnAdLoaded();
            ad.Show();
            AdLoaded?.Invoke();
        }

        public override void OnAdClosed()
        {
            base.OnAdClosed();
            AdClosed?.Invoke();
        }

        public override void OnAdFailedToLoad(int errorCode)
        {
            base.OnAdFailedToLoad(errorCode);
            // The error code is not passed on, because AdFailed takes no arguments.
            AdFailed?.Invoke();
        }
    }
}
