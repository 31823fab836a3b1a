using System;
using Android.App;
using Android.Content;
using Android.OS;
using Firebase.Analytics;
using Plugin.CurrentActivity;
using Xamarin.Forms.Platform.Android;

namespace RunToRace.Droid
{
    /// <summary>
    /// The app's start: sets up the platform, hands the storage to the shared code and loads the
    /// app; passes activity results on to whoever waits for them.
    /// </summary>
    public class MainActivity : FormsAppCompatActivity
    {
        public static FirebaseAnalytics firebaseAnalytics;

        public event Action<int, Result, Intent> ActivityResult;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            CrossCurrentActivity.Current.Init(this, savedInstanceState);
            Forms.Init(this, savedInstanceState);
            firebaseAnalytics = FirebaseAnalytics.GetInstance(this);

            App.ParseMethods = ParseStorage.Default;
            LoadApplication(new App());
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            ActivityResult?.Invoke(requestCode, resultCode, data);
        }
    }
}
