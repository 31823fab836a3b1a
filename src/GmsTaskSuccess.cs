/*
 * Adapts a Play services task success callback to a .NET EventHandler, passing the task's result
 * wrapped in GmsTaskSuccessEvent, with this listener as sender.
 */
using System;
using Android.Gms.Tasks;

namespace RunToRace.Droid
{
    /// <summary>
    /// for awaiting firebase firebase task
    /// </summary>
    public class GmsTaskSuccess : Java.Lang.Object, IOnSuccessListener
    {
        private readonly EventHandler handler;

        public GmsTaskSuccess(EventHandler handler)
        {
            this.handler = handler;
        }

        public class GmsTaskSuccessEvent : EventArgs
        {
            /// <summary>
            /// Untyped Java result; handlers must cast it to the type the task produces.
            /// </summary>
            public readonly Java.Lang.Object result;

            public GmsTaskSuccessEvent(Java.Lang.Object result)
            {
                this.result = result;
            }
        }

        /// <summary>
        ///  implements IOnSuccessListener.onSuccess
        /// </summary>
        public void OnSuccess(Java.Lang.Object result)
        {
            // A null handler makes the callback a no-op.
            if (handler != null)
            {
                handler(this, new GmsTaskSuccessEvent(result));
            }
        }
    }
}
