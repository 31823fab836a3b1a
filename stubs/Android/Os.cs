// Stand-in for Mono.Android's Android.OS.Bundle, Android.Net.Uri, Android.Util.Log and
// Android.Runtime: plain objects that keep what is set on them.
using System;
using System.Collections.Generic;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        public void PutString(string key, string value) { values[key] = value; }
        public string GetString(string key) => values.TryGetValue(key, out var v) ? v : null;
        public ICollection<string> KeySet() => values.Keys;
        public override string ToString() => "Bundle[" + string.Join(", ", values) + "]";
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string text) => new Uri(text);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        /// <summary>The path part: for a file URI, the file's path.</summary>
        public string Path => text.StartsWith("file://") ? text.Substring("file://".Length) : System.Uri.UnescapeDataString(new System.Uri(text).AbsolutePath);
        public override string ToString() => text;
    }
}

namespace Android.Util
{
    public enum LogPriority { Verbose = 2, Debug = 3, Info = 4, Warn = 5, Error = 6, Assert = 7 }

    public static class Log
    {
        /// <summary>
        /// Writes to the console and always returns 0, unlike Android, whose Log writes to logcat
        /// and returns the number of bytes written.
        /// </summary>
        public static int WriteLine(LogPriority priority, string tag, string message)
        {
            Console.WriteLine($"{priority.ToString()[0]}/{tag}: {message}");
            return 0;
        }
        public static int Debug(string tag, string message) => WriteLine(LogPriority.Debug, tag, message);
    }
}

namespace Android.Runtime
{
    public static class Extensions
    {
        public static T JavaCast<T>(this Java.Lang.Object instance) where T : class
            => instance == null ? null : instance as T ?? throw new InvalidCastException(instance.GetType() + " is not " + typeof(T));
    }
}
