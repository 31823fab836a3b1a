// Stand-in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init sets
// up Xamarin.Forms' own Device, Registrar and DependencyService as the real platform does;
// LoadApplication renders the MainPage. Renderers come from the Registrar, else a plain default
// per element. A renderer is its element's EffectControlProvider, so effects attach through
// Xamarin.Forms' own Effect code.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using AView = Android.Views.View;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static void Init(Context activity, Bundle bundle)
        {
            Device.PlatformServices = new AndroidPlatformServices();
            // The idiom is fixed to Phone here; the real platform picks Tablet on wide screens.
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() => new ResourceDictionary();
        }

        class AndroidPlatformServices : IPlatformServices
        {
            public bool IsInvokeRequired => !Looper.IsMainThread;
            public string RuntimePlatform => Device.Android;
            /// <summary>
            /// The theme is always Light here; the real platform reads it from the device's
            /// dark-mode setting.
            /// </summary>
            public OSAppTheme RequestedTheme => OSAppTheme.Light;
            public void BeginInvokeOnMainThread(Action action) => Looper.Post(action);
            public Ticker CreateTicker() => new TimerTicker();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public string GetHash(string input) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input)));
            public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input)));
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => size == NamedSize.Large ? 22 : size == NamedSize.Small ? 12 : 14;
            /// <summary>
            /// No named color is looked up here, so every name gives Color.Default; the real
            /// platform resolves Android color names.
            /// </summary>
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => new System.Net.Http.HttpClient().GetStreamAsync(uri, cancellationToken);
            /// <summary>
            /// Throws where the real platform returns the app's isolated storage.
            /// </summary>
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            /// <summary>
            /// Only writes the URI to the console; the real platform starts an activity to open it.
            /// </summary>
            public void OpenUriAction(Uri uri) => Console.WriteLine("Open " + uri);
            public void StartTimer(TimeSpan interval, Func<bool> callback)
            {
                Timer timer = null;
                timer = new Timer(_ => Looper.Post(() => { if (!callback()) timer.Dispose(); }), null, interval, interval);
            }
            public void QuitApplication() { }
            /// <summary>
            /// Every view is measured as 100 by 40 here; the real platform measures the native
            /// view.
            /// </summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
        }

        class TimerTicker : Ticker
        {
            Timer timer;
            protected override void EnableTimer() => timer = new Timer(_ => Looper.Post(() => SendSignals()), null, 16, 16);
            protected override void DisableTimer() => timer?.Dispose();
        }
    }

    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        IVisualElementRenderer pageRenderer;

        public void LoadApplication(Application application)
        {
            this.application = application;
            Application.Current = application;
            application.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    ShowMainPage();
            };
            ShowMainPage();
        }

        protected override void OnStart()
        {
            base.OnStart();
            application?.SendStart();
        }

        void ShowMainPage()
        {
            pageRenderer = Platform.CreateRendererWithContext(application.MainPage, this);
            SetContentView(pageRenderer.View);
        }

        /// <summary>The screen: the page shown and its native view tree.</summary>
        public string DumpScreen()
            => application.MainPage.GetType().FullName + " \"" + application.MainPage.Title + "\"\n" + ContentView.Dump();
    }

    public static class Platform
    {
        public static IVisualElementRenderer CreateRendererWithContext(VisualElement element, Context context)
        {
            var renderer = Registrar.Registered.GetHandlerForObject<IVisualElementRenderer>(element, context) ?? DefaultRenderer(element, context);
            renderer.SetElement(element);
            return renderer;
        }

        static IVisualElementRenderer DefaultRenderer(VisualElement element, Context context)
        {
            switch (element)
            {
                case TabbedPage _: return new TabbedPageRenderer(context);
                case Page _: return new PageRenderer(context);
                case Entry _: return new EntryRenderer(context);
                case Slider _: return new SliderRenderer(context);
                default: return new DefaultRenderer(context);
            }
        }
    }

    public interface IVisualElementRenderer : IRegisterable
    {
        VisualElement Element { get; }
        VisualElementTracker Tracker { get; }
        AView View { get; }
        void SetElement(VisualElement element);
    }

    public class VisualElementTracker
    {
        readonly IVisualElementRenderer renderer;
        public VisualElementTracker(IVisualElementRenderer renderer) { this.renderer = renderer; }

        /// <summary>Lays the native view out at its element's bounds, in pixels.</summary>
        public void UpdateLayout()
        {
            var bounds = renderer.Element.Bounds;
            float density = renderer.View.Resources.DisplayMetrics.Density;
            renderer.View.Layout((int)(bounds.X * density), (int)(bounds.Y * density), (int)((bounds.X + bounds.Width) * density), (int)((bounds.Y + bounds.Height) * density));
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }
        public TElement NewElement { get; }
    }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, AView>
    {
    }

    public abstract class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer, IEffectControlProvider
        where TElement : VisualElement
    {
        protected VisualElementRenderer(Context context) : base(context)
        {
            Tracker = new VisualElementTracker(this);
        }

        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element => Element;
        public VisualElementTracker Tracker { get; }
        public AView View => this;

        /// <summary>The native view that effects get as their Control.</summary>
        protected virtual AView ControlView => this;

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TElement)element;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
            AddChildren();
            ((IElementController)element).EffectControlProvider = this;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }

        /// <summary>Renders the element's visual children inside this view.</summary>
        protected virtual void AddChildren()
        {
            foreach (var child in ((IElementController)Element).LogicalChildren.OfType<VisualElement>())
                ChildHolder.AddView(Platform.CreateRendererWithContext(child, Context).View);
        }

        protected virtual global::Android.Views.ViewGroup ChildHolder => this;

        void IEffectControlProvider.RegisterEffect(Effect effect)
        {
            if (effect is PlatformEffect platformEffect)
            {
                platformEffect.SetContainer(this);
                platformEffect.SetControl(ControlView);
            }
        }

        protected override string Describe() => Element?.GetType().Name + (Element is Button b ? " \"" + b.Text + "\"" : Element is Label l ? " \"" + l.Text + "\"" : "");
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView>
        where TView : View where TNativeView : AView
    {
        public ViewRenderer(Context context) : base(context) { }

        public TNativeView Control { get; private set; }
        protected override AView ControlView => (AView)Control ?? this;

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
            AddView(control);
        }
    }

    public class PageRenderer : VisualElementRenderer<Page>
    {
        public PageRenderer(Context context) : base(context) { }
    }

    public class DefaultRenderer : VisualElementRenderer<VisualElement>
    {
        public DefaultRenderer(Context context) : base(context) { }
    }

    public class EntryRenderer : ViewRenderer<Entry, global::Android.Widget.EditText>
    {
        public EntryRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // The text is copied once, when the element is set; later changes to the Entry or to
            // the EditText do not reach the other, as they do in the real renderer.
            SetNativeControl(new global::Android.Widget.EditText(Context) { Text = e.NewElement.Text });
        }
    }

    public class SliderRenderer : ViewRenderer<Slider, global::Android.Widget.SeekBar>
    {
        public SliderRenderer(Context context) : base(context) { }

        protected override void OnElementChanged(ElementChangedEventArgs<Slider> e)
        {
            var seekBar = new global::Android.Widget.SeekBar(Context);
            seekBar.Progress = (int)((e.NewElement.Value - e.NewElement.Minimum) / (e.NewElement.Maximum - e.NewElement.Minimum) * seekBar.Max);
            SetNativeControl(seekBar);
        }
    }

    /// <summary>The bottom-tab layout: a container whose first child holds the page and then the bar.</summary>
    public class TabbedPageRenderer : VisualElementRenderer<TabbedPage>
    {
        readonly global::Android.Widget.FrameLayout pageHolder;

        public TabbedPageRenderer(Context context) : base(context)
        {
            var layout = new global::Android.Widget.FrameLayout(context);
            pageHolder = new global::Android.Widget.FrameLayout(context);
            layout.AddView(pageHolder);
            layout.AddView(new Google.Android.Material.BottomNavigation.BottomNavigationView(context));
            AddView(layout);
        }

        /// <summary>
        /// Every child page is added to the holder here, not only the current one as in the real
        /// renderer. The bottom bar gets no tab items.
        /// </summary>
        protected override global::Android.Views.ViewGroup ChildHolder => pageHolder;
    }
}

namespace Xamarin.Forms.Material.Android
{
    public class MaterialFormsTextInputLayout : global::Android.Widget.FrameLayout
    {
        public MaterialFormsTextInputLayout(global::Android.Content.Context context) : base(context) { }
    }
}
