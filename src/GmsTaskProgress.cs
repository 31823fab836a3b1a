/*
 * Adapts a Firebase Storage progress callback to a .NET EventHandler, so upload progress can be
 * observed from managed code. Each progress notification raises the handler with this listener as
 * sender and a GmsTaskProgressEvent carrying the upload snapshot.
 */
using System;
using Android.Gms.Tasks;
using Firebase.Storage;
using Java.Lang;

namespace RunToRace.Droid
{
    /// <summary>
    /// for awaite firebase task progress
    /// </summary>
    public class GmsTaskProgress : Java.Lang.Object, IOnProgressListener
    {
        private readonly EventHandler handler;

        public GmsTaskProgress(EventHandler handler)
        {
            this.handler = handler;
        }

        public class GmsTaskProgressEvent : EventArgs
        {
            /// <summary>
            /// Null when the progress object was not an upload snapshot.
            /// </summary>
            public readonly UploadTask.TaskSnapshot task;

            public GmsTaskProgressEvent(UploadTask.TaskSnapshot task)
            {
                this.task = task;
            }
        }

        /// <summary>
        ///  implements IOnProgressListener.onProgress
        /// </summary>
        public void OnProgress(Java.Lang.Object p0)
        {
            // Only upload snapshots are passed through; any other progress object still raises the
            // event, but with a null snapshot, so handlers must check for null before reading byte
            // counts.
            if(p0 is UploadTask.TaskSnapshot)
            {
                UploadTask.TaskSnapshot snapshot = p0 as UploadTask.TaskSnapshot;

                if (handler != null)
                {
                    handler(this, new GmsTaskProgressEvent(snapshot));
                }

            }
            else
            {
                if (handler != null)
                {
                    handler(this, new GmsTaskProgressEvent(null));
                }
            }

        }
    }
}
