// Stand-in for Google Play services' Tasks (Android.Gms.Tasks): a task finishes once, and each
// listener, whether added before or after that, is called on the main thread after the call
// that finished it returns.
using System;
using System.Collections.Generic;
using Android.OS;

namespace Android.Gms.Tasks
{
    public interface IOnSuccessListener { void OnSuccess(Java.Lang.Object result); }
    public interface IOnFailureListener { void OnFailure(Java.Lang.Exception e); }
    public interface IOnCompleteListener { void OnComplete(Task task); }

    public class Task : Java.Lang.Object
    {
        readonly object gate = new object();
        readonly List<Action> waiting = new List<Action>();

        public bool IsComplete { get; private set; }
        public bool IsSuccessful { get; private set; }
        public bool IsCanceled { get; private set; }
        public Java.Lang.Object Result { get; private set; }
        public Java.Lang.Exception Exception { get; private set; }

        public Task AddOnSuccessListener(IOnSuccessListener listener) => When(() => { if (IsSuccessful) listener.OnSuccess(Result); });
        public Task AddOnFailureListener(IOnFailureListener listener) => When(() => { if (!IsSuccessful) listener.OnFailure(Exception); });
        public Task AddOnCompleteListener(IOnCompleteListener listener) => When(() => listener.OnComplete(this));

        Task When(Action call)
        {
            lock (gate)
            {
                if (!IsComplete)
                {
                    waiting.Add(call);
                    return this;
                }
            }
            Looper.Post(call);
            return this;
        }

        /// <summary>Finishes the task: a null error is success. Later calls do nothing.</summary>
        public bool Finish(Java.Lang.Object result, Java.Lang.Exception error, bool canceled = false)
        {
            List<Action> calls;
            lock (gate)
            {
                if (IsComplete)
                    return false;
                IsComplete = true;
                IsSuccessful = error == null;
                IsCanceled = canceled;
                Result = result;
                Exception = error;
                calls = new List<Action>(waiting);
                waiting.Clear();
            }
            foreach (var call in calls)
                Looper.Post(call);
            return true;
        }
    }
}
