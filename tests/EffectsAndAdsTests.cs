/*
 * Renders Xamarin.Forms views as the running app's main page and inspects the Android views their
 * renderers produce. Show swaps the main page on the main thread and waits for idle; Find then
 * walks the native tree for EditText, SeekBar, AdView or the bottom navigation bar. Effects are
 * attached by their routed names, and ad requests are checked through the MobileAds record of
 * loads. xUnit disposes each test's instance, so Dispose puts the login page back and every case
 * starts from the same screen.
 */
using System;
using System.Linq;
using Android.Gms.Ads;
using Android.Views.InputMethods;
using Android.Widget;
using RunToRace.Adverts;
using RunToRace.Droid;
using Xamarin.Forms;
using Xunit;
using AView = Android.Views.View;
using BottomBar = Google.Android.Material.BottomNavigation.BottomNavigationView;

namespace RunToRace.Tests
{
    /// <summary>
    /// The effects, the banner and the interstitial, and the Forms-to-native conversion, each on a
    /// page that the running app shows; the login page comes back after each test.
    /// </summary>
    public class EffectsAndAdsTests : IDisposable
    {
        /// <summary>An effect named as the shared pages name them ("Slider.x").</summary>
        class Routed : RoutingEffect
        {
            public Routed(string effectId) : base(effectId) { }
        }

        static T WithEffect<T>(T view, string effectId) where T : Element
        {
            // Effects added before the view is shown are attached when its renderer is created.
            view.Effects.Add(new Routed(effectId));
            return view;
        }

        /// <summary>Shows the page on the main thread and returns the screen's native view tree, once the page is rendered.</summary>
        static AView Show(Page page)
        {
            // Idle runs before and after the main-thread swap, so the page is both set and
            // rendered before the tree is read.
            var activity = TheApp.Start();
            TheApp.Idle();
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = page);
            TheApp.Idle();
            // Guards against reading the previous page's tree if the swap has not yet taken
            // effect.
            Assert.Same(page, ((Xamarin.Forms.Platform.Android.IVisualElementRenderer)activity.ContentView).Element);
            return activity.ContentView;
        }

        static AView Show(View content) => Show(new ContentPage { Content = content });

        /// <summary>The native views of type T under root, in tree order.</summary>
        static T[] Find<T>(AView root) where T : AView
        {
            // Depth-first with each parent before its children, so index 0 is the first matching
            // view in layout order.
            var found = new System.Collections.Generic.List<T>();
            void Walk(AView view)
            {
                if (view is T t)
                    found.Add(t);
                if (view is Android.Views.ViewGroup group)
                    for (int i = 0; i < group.ChildCount; i++)
                        Walk(group.GetChildAt(i));
            }
            Walk(root);
            return found.ToArray();
        }

        public void Dispose()
        {
            Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = App.myLoginPage);
            TheApp.Idle();
        }

        [Fact]
        public void EntryMoveNextEffectMakesNextRunTheReturnCommand()
        {
            int runs = 0;
            // The command counts its runs so the test can show that the Next action calls it
            // exactly once.
            var entry = WithEffect(new Entry { ReturnCommand = new Command(() => runs++) }, "Slider.EntryMoveNextEffect");

            var editText = Find<EditText>(Show(entry)).Single();
            // The effect sets the keyboard action to Next on an entry that has a ReturnCommand.
            Assert.Equal(ImeAction.Next, editText.ImeOptions);
            editText.OnEditorAction(ImeAction.Next);
            Assert.Equal(1, runs);
        }

        [Fact]
        public void EntryMoveNextEffectHidesTheKeyboardOnceTheCommandIsGoneAndLeavesAnEntryWithoutOneAlone()
        {
            var keyboard = (InputMethodManager)TheApp.Start().GetSystemService(Android.Content.Context.InputMethodService);
            var withCommand = WithEffect(new Entry { ReturnCommand = new Command(() => { }) }, "Slider.EntryMoveNextEffect");
            var without = WithEffect(new Entry(), "Slider.EntryMoveNextEffect");

            var editTexts = Find<EditText>(Show(new StackLayout { Children = { withCommand, without } }));
            // Clearing the command after rendering keeps the Next action but leaves nothing to
            // run, and the effect answers that by hiding the keyboard.
            withCommand.ReturnCommand = null;
            editTexts[0].RequestFocus();
            // HideCount is cumulative, so the check is made against the count just before the
            // action.
            int hides = keyboard.HideCount;
            editTexts[0].OnEditorAction(ImeAction.Next);
            Assert.Equal(hides + 1, keyboard.HideCount);
            // The hide is requested for the focused EditText's own window token.
            Assert.Same(editTexts[0].WindowToken, keyboard.HiddenFor);

            // An entry rendered without a command keeps Unspecified, and Next on it hides nothing,
            // so the count stays one above the baseline.
            Assert.Equal(ImeAction.Unspecified, editTexts[1].ImeOptions);
            editTexts[1].RequestFocus();
            editTexts[1].OnEditorAction(ImeAction.Next);
            Assert.Equal(hides + 1, keyboard.HideCount);
        }

        [Fact]
        public void NoShiftEffectLabelsEveryTabAndLeavesOtherLayoutsAlone()
        {
            var tabs = WithEffect(new TabbedPage { Children = { new ContentPage { Title = "Runs" }, new ContentPage { Title = "Plans" } } }, "Slider.NoShiftEffect");
            var bar = Find<BottomBar>(Show(tabs)).Single();
            // Labeled shows the title under every tab item, not only under the selected one.
            Assert.Equal(Google.Android.Material.BottomNavigation.LabelVisibilityMode.LabelVisibilityLabeled, bar.LabelVisibilityMode);

            var layout = WithEffect(new StackLayout { Children = { new Label { Text = "a" }, new Label { Text = "b" } } }, "Slider.NoShiftEffect");
            // On a layout that isn't a tabbed page no bottom bar is produced, and rendering still
            // succeeds.
            Assert.Empty(Find<BottomBar>(Show(layout)));
        }

        [Fact]
        public void RedSliderEffectColoursTheSeekBarRed()
        {
            var seekBar = Find<SeekBar>(Show(WithEffect(new Slider(0, 10, 4), "Slider.RedSliderEffect"))).Single();

            // The track and the thumb both get a red colour filter; SrcIn on the thumb keeps its
            // shape and replaces its colour.
            Assert.Equal(Android.Graphics.Color.Red, seekBar.ProgressDrawable.FilterColor);
            Assert.Equal(Android.Graphics.Color.Red, seekBar.Thumb.FilterColor);
            Assert.Equal(Android.Graphics.PorterDuff.Mode.SrcIn, seekBar.Thumb.FilterMode);
        }

        [Fact]
        public void AdmobControlShowsASmartBannerWithAPlainRequestForPersonalisedAds()
        {
            var control = new AdmobControl { AdUnitId = "ca-app-pub-3940256099942544/6300978111", PersonalizedAds = true };

            var adView = Find<AdView>(Show(control)).Single();
            Assert.Equal(control.AdUnitId, adView.AdUnitId);
            Assert.Same(AdSize.SmartBanner, adView.AdSize);
            // The latest load recorded for this AdView is the one its renderer made.
            var load = MobileAds.Loads.Last(l => l.Ad == adView);
            Assert.Equal(control.AdUnitId, load.AdUnitId);
            // With PersonalizedAds true the request carries no AdMobAdapter extras, so no
            // non-personalised flag is sent.
            Assert.Null(load.Request.GetNetworkExtrasBundle(typeof(Google.Ads.Mediation.Admob.AdMobAdapter)));
            Assert.Equal(62, control.HeightRequest);
        }

        [Fact]
        public void AdmobControlAsksForNonPersonalisedAdsUnlessTrueAndSizesByScreenHeight()
        {
            // These are the shared system display metrics, changed for each case, so finally has
            // to put them back.
            var metrics = Android.Content.Res.Resources.System.DisplayMetrics;
            try
            {
                // false and null both request non-personalised ads. Heights 1200 and 2160 give 40
                // and 62, and 2163 gives 102, so the step up to 102 lies between 2160 and 2163.
                foreach (var (personalized, heightPixels, expected) in new (bool?, int, double)[] { (false, 1200, 40), (null, 2160, 62), (null, 2163, 102) })
                {
                    metrics.HeightPixels = heightPixels;
                    var control = new AdmobControl { AdUnitId = "unit-" + heightPixels, PersonalizedAds = personalized };

                    var adView = Find<AdView>(Show(control)).Single();
                    var extras = MobileAds.Loads.Last(l => l.Ad == adView).Request.GetNetworkExtrasBundle(typeof(Google.Ads.Mediation.Admob.AdMobAdapter));
                    // The "npa" extra set to "1" is the request for non-personalised ads.
                    Assert.Equal("1", extras.GetString("npa"));
                    Assert.Equal(expected, control.HeightRequest);
                }
            }
            finally
            {
                // Restores 1920 so later tests don't render with the last case's 2163.
                metrics.HeightPixels = 1920;
            }
        }

        [Fact]
        public void ShowInterLoadsANewInterstitialEachTimeWithTheTestDevices()
        {
            TheApp.Start();
            var adverts = DependencyService.Get<IAdverts>();
            // Once the app has started, DependencyService resolves IAdverts to the Android
            // implementation.
            Assert.IsType<InterAndroid>(adverts);
            string[] devices = { "C5386E911C55D5F4A0C0477E4E92FC28", "6A7430260B6C05535A72CBE943918BDA", "F35719FCF9E1DE7112AE83350968C0F3" };

            // Loads recorded before this point are skipped, so only the two calls below are
            // counted.
            int before = MobileAds.Loads.Count;
            adverts.ShowInter();
            adverts.ShowInter();
            // Idle lets loads queued on the main thread run before they are counted.
            TheApp.Idle();

            var loads = MobileAds.Loads.Skip(before).ToArray();
            Assert.Equal(2, loads.Length);
            Assert.All(loads, l => Assert.IsType<InterstitialAd>(l.Ad));
            Assert.All(loads, l => Assert.Equal(Constants.InterId, l.AdUnitId));
            Assert.All(loads, l => Assert.Equal(devices, l.Request.TestDevices));
            // Each call builds its own InterstitialAd rather than reusing one.
            Assert.NotSame(loads[0].Ad, loads[1].Ad);
        }

        [Fact]
        public void ConvertFormsToNativeGivesTheRenderersViewLaidOut()
        {
            var activity = TheApp.Start();
            var entry = new Entry { Text = "42" };
            var bounds = new Rectangle(10, 20, 200, 40);

            // The renderer's native view is created and laid out directly, without being placed on
            // screen.
            var native = FormsToNativeDroid.ConvertFormsToNative(entry, bounds);

            // Laid out to the given size, in pixels at the screen's density of 3, on the activity.
            Assert.Equal((30, 60, 600, 120), (native.Left, native.Top, native.Width, native.Height));
            // The native view is created with the running activity as its context.
            Assert.Same(activity, native.Context);
            Assert.Equal("42", Find<EditText>(native).Single().Text);
        }
    }
}
