/*
 * Adapts a Play services task failure callback to a .NET EventHandler, passing the Java exception
 * wrapped in GmsTaskFailureEvent, with this listener as sender.
 */
using System;
using Android.Gms.Tasks;

namespace RunToRace.Droid
{
    /// <summary>
    /// for awaiting firebase firebase task
    /// </summary>
    public class GmsTaskFailure : Java.Lang.Object, IOnFailureListener
    {
        private readonly EventHandler handler;

        public GmsTaskFailure(EventHandler handler)
        {
            this.handler = handler;
        }

        public class GmsTaskFailureEvent : EventArgs
        {
            /// <summary>
            /// The Java exception as the task reported it, not converted to a .NET exception.
            /// </summary>
            public readonly Java.Lang.Exception e;

            public GmsTaskFailureEvent(Java.Lang.Exception e)
            {
                this.e = e;
            }
        }

        /// <summary>
        ///  implements IOnFailureListener.onFailure
        /// </summary>
        public void OnFailure(Java.Lang.Exception e)
        {
            // With no handler, the failure is dropped silently rather than throwing.
            if (handler != null)
            {
                handler(this, new GmsTaskFailureEvent(e));
            }
        }
    }
}
