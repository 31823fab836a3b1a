// Stand-in for Mono.Android's Android.App: an activity runs its lifecycle on the main thread.
// StartActivityForResult runs the target screen and delivers OnActivityResult; StartActivity
// keeps the intent (a share chooser is what a person would see). Launch plays the system's part.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1, FirstUser = 1 }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
        public override Context ApplicationContext => this;
    }

    public class Activity : Context
    {
        readonly List<Intent> started = new List<Intent>();
        Result resultCode = Result.Canceled;
        Intent resultData;

        /// <summary>The intents this activity started with StartActivity, oldest first.</summary>
        public IReadOnlyList<Intent> StartedIntents => started;
        public Views.View ContentView { get; private set; }
        public Views.View CurrentFocus => ContentView?.FindFocus();

        /// <summary>Starts an activity as the system does: created, started and resumed on the main thread.</summary>
        public static T Launch<T>() where T : Activity, new()
        {
            T activity = null;
            var done = new System.Threading.ManualResetEventSlim();
            Looper.Post(() =>
            {
                try
                {
                    activity = new T();
                    activity.OnCreate(null);
                    activity.OnStart();
                    activity.OnResume();
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            Looper.WaitIdle();
            return activity;
        }

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void SetContentView(Views.View view)
        {
            ContentView?.DetachFromWindow();
            ContentView = view;
        }

        public void StartActivity(Intent intent) { started.Add(intent); }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Looper.Post(() =>
            {
                var screen = (Activity)Activator.CreateInstance(intent.Component);
                screen.OnCreate(null);
                OnActivityResult(requestCode, screen.resultCode, screen.resultData);
            });
        }

        public void SetResult(Result resultCode, Intent data)
        {
            this.resultCode = resultCode;
            resultData = data;
        }

        public void Finish() { }
    }
}
