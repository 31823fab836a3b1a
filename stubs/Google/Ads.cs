// Stand-in for Google Mobile Ads (AdMob), an ad service: a plain stand-in that keeps each load
// and its request and serves no ad; it tells the listener that nothing could be filled.
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.Gms.Ads
{
    public class AdListener : Java.Lang.Object
    {
        public virtual void OnAdLoaded() { }
        public virtual void OnAdClosed() { }
        public virtual void OnAdFailedToLoad(int errorCode) { }
    }

    public class AdSize : Java.Lang.Object
    {
        public static readonly AdSize SmartBanner = new AdSize("smart_banner");
        readonly string name;
        AdSize(string name) { this.name = name; }
        public override string ToString() => name;
    }

    public class AdRequest : Java.Lang.Object
    {
        public const int ErrorCodeNoFill = 3;
        readonly List<string> testDevices = new List<string>();
        readonly Dictionary<System.Type, Bundle> networkExtras = new Dictionary<System.Type, Bundle>();

        public IReadOnlyList<string> TestDevices => testDevices;
        public Bundle GetNetworkExtrasBundle(System.Type adapter) => networkExtras.TryGetValue(adapter, out var b) ? b : null;

        public class Builder : Java.Lang.Object
        {
            readonly AdRequest request = new AdRequest();
            public Builder AddTestDevice(string deviceId) { request.testDevices.Add(deviceId); return this; }
            public Builder AddNetworkExtrasBundle(Java.Lang.Class adapter, Bundle extras) { request.networkExtras[adapter.Type] = extras; return this; }
            /// <summary>Builds a request from what was added so far; a reused builder keeps adding to it.</summary>
            public AdRequest Build()
            {
                var built = new AdRequest();
                built.testDevices.AddRange(request.testDevices);
                foreach (var extra in request.networkExtras)
                    built.networkExtras[extra.Key] = extra.Value;
                return built;
            }
        }
    }

    /// <summary>One ad load: the ad, its unit and the request.</summary>
    public class AdLoad
    {
        internal AdLoad(Java.Lang.Object ad, string adUnitId, AdRequest request) { Ad = ad; AdUnitId = adUnitId; Request = request; }
        public Java.Lang.Object Ad { get; }
        public string AdUnitId { get; }
        public AdRequest Request { get; }
    }

    public static class MobileAds
    {
        /// <summary>
        /// Each load is recorded here so it can be read back. The real MobileAds class keeps no
        /// such list.
        /// </summary>
        static readonly List<AdLoad> loads = new List<AdLoad>();

        /// <summary>Every ad load so far, oldest first.</summary>
        public static IReadOnlyList<AdLoad> Loads { get { lock (loads) return loads.ToArray(); } }

        internal static void Load(Java.Lang.Object ad, string adUnitId, AdRequest request, AdListener listener)
        {
            lock (loads)
                loads.Add(new AdLoad(ad, adUnitId, request));
            System.Console.WriteLine($"AdMob: load {ad.GetType().Name} {adUnitId}: no fill");
            if (listener != null)
                Looper.Post(() => listener.OnAdFailedToLoad(AdRequest.ErrorCodeNoFill));
        }
    }

    public class AdView : Android.Widget.FrameLayout
    {
        public AdView(Context context) : base(context) { }
        public AdSize AdSize { get; set; }
        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public void LoadAd(AdRequest request) => MobileAds.Load(this, AdUnitId, request, AdListener);
        protected override string Describe() => AdUnitId + " " + AdSize;
    }

    public class InterstitialAd : Java.Lang.Object
    {
        public InterstitialAd(Context context) { }
        public string AdUnitId { get; set; }
        public AdListener AdListener { get; set; }
        public void LoadAd(AdRequest request) => MobileAds.Load(this, AdUnitId, request, AdListener);
        public void Show() { }
    }
}

namespace Google.Ads.Mediation.Admob
{
    public class AdMobAdapter : Java.Lang.Object { }
}
