// Stand-in for the members of Xamarin.Essentials that the app calls (on net10.0 the served package
// is a reference assembly whose Preferences and MainThread throw): Preferences persist in a file
// in the app's folder, MainThread posts to the Android stand-in's main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object gate = new object();

        static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "shared_prefs", "xamarin.essentials.json");

        public static string Get(string key, string defaultValue) => Read(key, defaultValue, e => e.GetString());
        public static int Get(string key, int defaultValue) => Read(key, defaultValue, e => e.GetInt32());
        public static bool Get(string key, bool defaultValue) => Read(key, defaultValue, e => e.GetBoolean());
        public static double Get(string key, double defaultValue) => Read(key, defaultValue, e => e.GetDouble());

        public static void Set(string key, string value) => Write(key, value);
        public static void Set(string key, int value) => Write(key, value);
        public static void Set(string key, bool value) => Write(key, value);
        public static void Set(string key, double value) => Write(key, value);

        static T Read<T>(string key, T defaultValue, Func<JsonElement, T> convert)
        {
            lock (gate)
                return Load().TryGetValue(key, out var value) && value.ValueKind != JsonValueKind.Null ? convert(value) : defaultValue;
        }

        static void Write<T>(string key, T value)
        {
            lock (gate)
            {
                var all = Load();
                all[key] = JsonSerializer.SerializeToElement(value);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
            }
        }

        static Dictionary<string, JsonElement> Load()
            => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) : new Dictionary<string, JsonElement>();
    }

    public static class MainThread
    {
        public static bool IsMainThread => Android.OS.Looper.IsMainThread;
        /// <summary>
        /// Always posts, even on the main thread, where Xamarin.Essentials runs the action at once.
        /// </summary>
        public static void BeginInvokeOnMainThread(Action action) => Android.OS.Looper.Post(action);
    }
}

namespace Plugin.CurrentActivity
{
    // Stand-in for Plugin.CurrentActivity: remembers the activity the app hands it.
    public interface ICurrentActivity
    {
        Android.App.Activity Activity { get; set; }
        Android.Content.Context AppContext { get; }
        void Init(Android.App.Activity activity, Android.OS.Bundle bundle);
    }

    public static class CrossCurrentActivity
    {
        public static ICurrentActivity Current { get; } = new CurrentActivity();

        class CurrentActivity : ICurrentActivity
        {
            public Android.App.Activity Activity { get; set; }
            public Android.Content.Context AppContext => Android.App.Application.Context;
            /// <summary>
            /// Only stores the activity; the plugin also registers lifecycle callbacks so Activity
            /// tracks later activities.
            /// </summary>
            public void Init(Android.App.Activity activity, Android.OS.Bundle bundle) { Activity = activity; }
        }
    }
}

namespace AndroidX.Core.Content
{
    // Stand-in for AndroidX's FileProvider: a content URI for a file under the provider's authority.
    public static class FileProvider
    {
        /// <summary>
        /// Context is unused and every file maps to /files/ plus its name; AndroidX matches the
        /// path against the provider's configured roots and throws for files outside them.
        /// </summary>
        public static Android.Net.Uri GetUriForFile(Android.Content.Context context, string authority, Java.IO.File file)
            => Android.Net.Uri.Parse("content://" + authority + "/files/" + Uri.EscapeDataString(file.Name));
    }
}
