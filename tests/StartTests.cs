/*
 * Starts MainActivity through TheApp.Start and checks what start-up leaves behind: the platform,
 * the storage object behind App.ParseMethods, analytics, the current activity and the login page
 * shown. The second test sends events and an exception through App.ParseMethods and then finds
 * them among the analytics events and the crash report exceptions.
 */
using System;
using System.Linq;
using RunToRace.Droid;
using RunToRace.Login;
using Xamarin.Forms;
using Xunit;

namespace RunToRace.Tests
{
    public class StartTests
    {
        [Fact]
        public void MainActivityShowsTheLoginPageWithFormsAndStorageSetUp()
        {
            var activity = TheApp.Start();

            Assert.Equal(Device.Android, Device.RuntimePlatform);
            Assert.Same(ParseStorage.Default, App.ParseMethods);
            Assert.NotNull(MainActivity.firebaseAnalytics);
            Assert.Same(activity, Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);
            Assert.IsType<ParseLoginPage>(Application.Current.MainPage);
            Assert.Same(App.myLoginPage, Application.Current.MainPage);
            // The screen dump begins with the page type and title, followed by its controls.
            string screen = activity.DumpScreen();
            Assert.StartsWith("RunToRace.Login.ParseLoginPage \"Log In\"", screen);
            Assert.Contains("Button \"Sign in with Google\"", screen);
        }

        [Fact]
        public void LogEventReachesAnalyticsAndLogExceptionTheCrashReports()
        {
            TheApp.Start();

            App.ParseMethods.LogEvent("opened_runs");
            App.ParseMethods.LogEvent("shared_run", "service", "strava");
            App.ParseMethods.LogException(new InvalidOperationException("disk full"));

            var events = MainActivity.firebaseAnalytics.Events;
            // An event sent without a name and value pair carries null parameters, not an empty
            // bundle.
            Assert.Contains(events, e => e.Name == "opened_runs" && e.Parameters == null);
            Assert.Contains(events, e => e.Name == "shared_run" && e.Parameters.GetString("service") == "strava");
            Assert.Contains(Crashlytics.Crashlytics.Exceptions, e => e.Message == "disk full");
        }
    }
}
