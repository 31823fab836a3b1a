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
                    Environment.SetEnvironmentVariable("HOME", Home);
                    // .NET takes SpecialFolder.Personal from XDG_DOCUMENTS_DIR (else $HOME/Documents).
                    Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Home);
                    Firebase.Storage.FirebaseStorage.Folder = Path.Combine(root, "storage");
                    StravaSharp.Client.ServerFolder = Path.Combine(root, "strava");
                    activity = Activity.Launch<MainActivity>();
                }
                return activity;
            }
        }

        public static void Idle() => Assert.True(Looper.WaitIdle());

        /// <summary>Gives the app an empty home folder, as on a fresh device: no files, no preferences.</summary>
        public static string NewDevice()
        {
            Home = Path.Combine(Path.GetDirectoryName(Home), "home-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Home);
            return Home;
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
            LoginFeedBack result = await App.ParseMethods.SignUpUserAsync(user);
            Assert.Equal(0, result.errorCode);
            Idle();
            return user;
        }
    }
}
