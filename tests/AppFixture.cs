using System;
using System.IO;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using RunToRace.Droid;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RunToRace.Tests
{
    /// <summary>
    /// Starts the app once, as the example host does, in a home folder of its own; the stand-ins'
    /// servers get folders beside it.
    /// </summary>
    public static class TheApp
    {
        static readonly object gate = new object();
        static MainActivity activity;

        public static string Home { get; private set; }

        public static MainActivity Start()
        {
            lock (gate)
            {
                if (activity == null)
                {
                    string root = Path.Combine(Path.GetTempPath(), "runtorace-tests-" + Guid.NewGuid().ToString("N"));
                    Home = Path.Combine(root, "home");
                    Directory.CreateDirectory(Home);
                    UseHome(Home);
                    // The web services' stand-in trusts its authority under $HOME, which stays as it is from here.
                    Environment.SetEnvironmentVariable("HOME", Home);
                    Web.Services.Start(Path.Combine(root, "web"));
                    Firebase.Storage.FirebaseStorage.Folder = Path.Combine(root, "storage");
                    StravaSharp.Client.ServerFolder = Path.Combine(root, "strava");
                    activity = Activity.Launch<MainActivity>();
                }
                return activity;
            }
        }

        /// <summary>Environment.SpecialFolder.Personal, the app's folder, is $XDG_DOCUMENTS_DIR on Linux.</summary>
        public static void UseHome(string home)
        {
            Home = home;
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", home);
        }

        public static void Idle() => Assert.True(Looper.WaitIdle());

        /// <summary>Gives the app an empty home folder, as on a fresh device: no files, no preferences.</summary>
        public static string NewDevice()
        {
            Start();
            string home = Path.Combine(Path.GetDirectoryName(Home), "home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            UseHome(home);
            return home;
        }

        /// <summary>Signs out whoever is in, then signs a new email account up through App.ParseMethods.</summary>
        public static async Task<User> SignUpNewUser()
        {
            Start();
            if (App.ParseMethods.IsUserLoggedIn())
                await App.ParseMethods.LogoutAsync();
            User user = App.ParseMethods.getDefaultUser();
            user.Email = "runner" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@mail.example";
            user.Password = "secret1";
            LoginFeedBack result = await Xamarin.Forms.Device.InvokeOnMainThreadAsync(() => App.ParseMethods.SignUpUserAsync(user));
            Assert.Equal(0, result.errorCode);
            Idle();
            return user;
        }
    }
}
