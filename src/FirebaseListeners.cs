/*
 * Bridges Firebase Realtime Database callbacks to the shared ParseStorage.Default instance. The
 * two single-event listeners each complete a TaskCompletionSource<bool> supplied by the caller, so
 * an awaiting caller resumes with a boolean. When the read is cancelled, they log the error
 * details and complete with false. The two ongoing listeners have no task to complete. They
 * forward child additions, changes and removals, or whole-value changes, to ParseStorage.Default,
 * and only log on cancellation. TrySetResult is used so that a later callback on an already
 * completed task is ignored instead of throwing.
 */
using Android.Runtime;
using Firebase.Database;
using Plugin.CurrentActivity;
using System;
using System.Threading.Tasks;
namespace RunToRace.Droid
{

    public class NodeExistsSingleEventListener : Java.Lang.Object, IValueEventListener
    {
        /// <summary>
        /// The caller owns this task and awaits it, and this listener only sets its result.
        /// </summary>
        TaskCompletionSource<bool> completionHandler;

        public NodeExistsSingleEventListener(TaskCompletionSource<bool> passedCompletionHandler)
        {
            completionHandler = passedCompletionHandler;
        }

        public void OnCancelled(DatabaseError error)
        {
            string szMessage = string.Format("NodeExistsSingleEventListener : OnCancelled {0}", error.Details);
            ParseStorage.Default.LogEvent(szMessage);
            // The awaiter gets false for a cancelled read as well as for a missing node, so the
            // two cases cannot be told apart from the result.
            completionHandler.TrySetResult(false);

        }

        public void OnDataChange(DataSnapshot snapshot)
        {

            if (snapshot.Exists())
            {
                completionHandler.TrySetResult(true);
                return;
            }
            completionHandler.TrySetResult(false);

        }
    }

     

    public class RunSingleEventListener : Java.Lang.Object, IValueEventListener
    {
        TaskCompletionSource<bool> completionHandler;

        public RunSingleEventListener(TaskCompletionSource<bool> passedCompletionHandler)
        {
            completionHandler = passedCompletionHandler;
        }

        public void OnCancelled(DatabaseError error)
        {
            string szMessage = string.Format("RunSingleEventListener : OnCancelled {0}", error.Details);
            ParseStorage.Default.LogEvent(szMessage);
            completionHandler.TrySetResult(false);

        }

        /// <summary>
        /// Each run of the snapshot is handed over before completing, so the awaiter resumes after
        /// the runs are stored. The result is true even when the snapshot is empty.
        /// </summary>
        public void OnDataChange(DataSnapshot snapshot)
        {
            // Children is a Java iterable, so it is walked with a Java iterator rather than
            // foreach.
            Java.Util.IIterator runIt = snapshot.Children.Iterator();
            while (runIt.HasNext)
            {
                ParseStorage.Default.HandleRunSnapshot(runIt.Next() as DataSnapshot);
            }
            completionHandler.TrySetResult(true);
            
        }
    }

    /// <summary>
    /// This listener keeps firing for each child event under the watched node.
    /// </summary>
    public class RunEventChangedListener : Java.Lang.Object, IChildEventListener
    {
        public void OnCancelled(DatabaseError error)
        {
            string szMessage = string.Format("RunEventChangedListener : OnCancelled {0}", error.Details);
            ParseStorage.Default.LogEvent(szMessage);

        }

        public void OnChildAdded(DataSnapshot snapshot, string previousChildName)
        {

            ParseStorage.Default.HandleRunSnapshot(snapshot);
           
        }

        public void OnChildChanged(DataSnapshot snapshot, string previousChildName)
        {
            ParseStorage.Default.HandleRunChangeSnapshot(snapshot);
            
        }

        /// <summary>
        /// A change in child order is not forwarded, so moved runs need no handling in storage.
        /// </summary>
        public void OnChildMoved(DataSnapshot snapshot, string previousChildName)
        {
        }

        /// <summary>
        /// A removed child's final snapshot is passed on so storage can drop the matching run.
        /// </summary>
        public void OnChildRemoved(DataSnapshot snapshot)
        {
            ParseStorage.Default.DeleteRunSnapshot(snapshot);
            
        }
    }


    public class UserEventChangedListener : Java.Lang.Object, IValueEventListener
    {
 

        public void OnCancelled(DatabaseError error)
        {
            string szMessage = string.Format("UserEventChangedListener : OnCancelled {0}", error.Details);
            ParseStorage.Default.LogEvent(szMessage);

        }

        public void OnDataChange(DataSnapshot snapshot)
        {
           
             // Every value change of the watched user node, including the first delivery of
             // current data, is passed on unfiltered.
             ParseStorage.Default.HandleUserValueChange(snapshot);
          
        }
    }
}
