// Stand-in for Firebase Analytics (Firebase.Analytics) and Firebase Crashlytics (Crashlytics):
// what is logged is kept in read-only lists and written to the console, nothing is sent.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Firebase.Analytics
{
    public class AnalyticsEvent
    {
        public AnalyticsEvent(string name, Android.OS.Bundle parameters)
        {
            Name = name;
            Parameters = parameters;
        }

        public string Name { get; }
        public Android.OS.Bundle Parameters { get; }
    }

    public class FirebaseAnalytics : Java.Lang.Object
    {
        static readonly FirebaseAnalytics instance = new FirebaseAnalytics();
        readonly List<AnalyticsEvent> events = new List<AnalyticsEvent>();

        FirebaseAnalytics() { }

        public static FirebaseAnalytics GetInstance(Android.Content.Context context)
        {
            return instance;
        }

        public IReadOnlyList<AnalyticsEvent> Events
        {
            get { lock (events) return events.ToArray(); }
        }

        /// <summary>
        /// This stub keeps every event under any name. Firebase Analytics checks event names and
        /// does not log events whose names break its rules.
        /// </summary>
        public void LogEvent(string name, Android.OS.Bundle parameters)
        {
            lock (events)
                events.Add(new AnalyticsEvent(name, parameters));
            string text = parameters == null ? "" : string.Join(", ", parameters.KeySet().Select(key => key + "=" + parameters.GetString(key)));
            Console.WriteLine("Analytics: " + name + " {" + text + "}");
        }
    }
}

namespace Crashlytics
{
    public static class Crashlytics
    {
        static readonly List<Java.Lang.Throwable> exceptions = new List<Java.Lang.Throwable>();

        public static IReadOnlyList<Java.Lang.Throwable> Exceptions
        {
            get { lock (exceptions) return exceptions.ToArray(); }
        }

        public static void LogException(Java.Lang.Throwable throwable)
        {
            lock (exceptions)
                exceptions.Add(throwable);
            Console.WriteLine("Crashlytics: " + throwable?.Message);
        }
    }
}
