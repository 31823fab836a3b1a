using System;
using Android.Gms.Tasks;

namespace RunToRace.Droid
{
    /// <summary>
    /// for awaiting firebase firebase task
    /// </summary>
    public class GmsTaskFaiure : Java.Lang.Object, IOnFailureListener
    {
        private readonly EventHandler handler;

        /// <summary>
        /// A null handler makes failure callbacks a no-op.
        /// </summary>
        public GmsTaskFaiure(EventHandler handler)
        {
            this.handler = handler;
        }

        /// <summary>
        /// Wraps the exception the task failed with, for shared code to inspect.
        /// </summary>
        public class GmsTaskFaiureEvent : EventArgs
        {
            public readonly Java.Lang.Exception e;

            public GmsTaskFaiureEvent(Java.Lang.Exception e)
            {
                this.e = e;
            }
        }

        /// <summary>
        ///  implements IOnFailureListener.onFailure
        /// </summary>
        public void OnFailure(Java.Lang.Exception e)
        {
            if (handler != null)
            {
                handler(this, new GmsTaskFaiureEvent(e));
            }
        }
    }
}
