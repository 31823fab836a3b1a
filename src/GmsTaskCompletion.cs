/*
 * Adapts a Google Play services task completion callback to a .NET EventHandler, so managed code
 * can react when a task finishes. The listener forwards the finished task, wrapped in
 * GmsTaskEvent, as the event args, with itself as sender.
 */
using System;
using Android.Gms.Tasks;

namespace RunToRace.Droid
{
    /// <summary>
    /// for awaite firebase task
    /// </summary>
    public class GmsTaskCompletion : Java.Lang.Object, IOnCompleteListener
    {
        /// <summary>
        /// task completion handler
        /// </summary>
        private readonly EventHandler handler;

        public GmsTaskCompletion(EventHandler handler)
        {
            this.handler = handler;
        }

        public class GmsTaskEvent : EventArgs
        {
            /// <summary>
            /// The task as passed to OnComplete, which may have succeeded, failed or been
            /// cancelled.
            /// </summary>
            public readonly Task task;

            public GmsTaskEvent(Task task)
            {
                this.task = task;
            }
        }

        /// <summary>
        /// implements IOnCompleteListener.onComplete
        /// </summary>
        public void OnComplete(Task task)
        {
            // A null handler turns the callback into a no-op instead of throwing.
            if (handler != null)
            {
                handler(this, new GmsTaskEvent(task));
            }
        }

    }
}
