// Stand-in for Mono.Android's Android.Content (Context, Intent) and Android.Content.Res: plain
// objects. GetString reads the app's Resources/values/strings.xml, PackageName its manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content
{
    public class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";
        static readonly Views.InputMethods.InputMethodManager inputMethodManager = new Views.InputMethods.InputMethodManager();

        public virtual Context ApplicationContext => App.Application.Context;
        public string PackageName => (string)AppFile("AndroidManifest.xml").Root.Attribute("package");
        public Res.Resources Resources => Res.Resources.System;

        /// <summary>
        /// Any name other than InputMethodService gives null in this stub, unlike Android, which
        /// returns the system service registered under that name.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == InputMethodService ? inputMethodManager : null;

        /// <summary>Finds the resource's name in the app's Resource.String, then its text in strings.xml.</summary>
        public string GetString(int resId)
        {
            var field = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException) { return new Type[0]; } })
                .Where(t => t.Name == "String" && t.DeclaringType?.Name == "Resource")
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(f => f.FieldType == typeof(int) && (int)f.GetValue(null) == resId);
            if (field == null)
                throw new Res.Resources.NotFoundException("String resource ID #0x" + resId.ToString("x"));
            var entry = AppFile(Path.Combine("Resources", "values", "strings.xml")).Root.Elements("string")
                .FirstOrDefault(e => (string)e.Attribute("name") == field.Name);
            if (entry == null)
                throw new Res.Resources.NotFoundException("String resource " + field.Name);
            return entry.Value;
        }

        static XDocument AppFile(string name) => XDocument.Load(Path.Combine(AppContext.BaseDirectory, name));
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        NewDocument = 0x80000,
        NewTask = 0x10000000,
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ExtraStream = "android.intent.extra.STREAM";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent() { }
        /// <summary>
        /// The context argument is ignored here, whereas on Android this constructor takes the
        /// package from the context to build the component name.
        /// </summary>
        public Intent(Context context, Type type) { Component = type; }

        /// <summary>The activity class the intent starts, when it names one.</summary>
        public Type Component { get; }
        public string Action { get; private set; }
        public string Type { get; private set; }
        public ActivityFlags Flags { get; private set; }

        public Intent SetAction(string action) { Action = action; return this; }
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }
        public Intent PutExtra(string name, Java.Lang.Object value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, string value) { extras[name] = value; return this; }
        public Intent PutExtra(string name, int value) { extras[name] = value; return this; }
        public string GetStringExtra(string name) => extras.TryGetValue(name, out var v) ? v as string : null;
        public int GetIntExtra(string name, int defaultValue) => extras.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
        public Java.Lang.Object GetParcelableExtra(string name) => extras.TryGetValue(name, out var v) ? v as Java.Lang.Object : null;

        public static Intent CreateChooser(Intent target, string title)
            => new Intent().SetAction(ActionChooser).PutExtra(ExtraIntent, target).PutExtra(ExtraTitle, title);
    }
}

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        /// <summary>The device's resources; the host sets the screen's metrics.</summary>
        public static Resources System { get; } = new Resources();
        public Util.DisplayMetrics DisplayMetrics { get; } = new Util.DisplayMetrics();

        public class NotFoundException : global::System.Exception
        {
            public NotFoundException(string message) : base(message) { }
        }
    }
}

namespace Android.Util
{
    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// These are fixed defaults in this stub, whereas on a device DisplayMetrics reports the
        /// real screen's size and density.
        /// </summary>
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3f;
    }
}
