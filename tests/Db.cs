/*
 * Turns Firebase's callback-based reads into awaitable tasks and converts boxed Java values into
 * .NET ones. Snapshot registers a one-shot listener whose TaskCompletionSource completes on the
 * first data or cancel callback. Read builds on Snapshot for a path and unboxes the value, so
 * tests can check what the app wrote without going through the app's own read code.
 */
using System.Threading.Tasks;
using Firebase.Database;

namespace RunToRace.Tests
{
    /// <summary>Reads the database stand-in as another device would.</summary>
    public static class Db
    {
        public static async Task<object> Read(string path)
        {
            DataSnapshot snapshot = await Snapshot(Ref(path));
            // A node that doesn't exist gives null, not an empty value.
            return snapshot.Exists() ? Unbox(snapshot.Value) : null;
        }

        public static Task<DataSnapshot> Snapshot(DatabaseReference node)
        {
            var listener = new Once();
            // A single-value listener fires once with the node's current contents, so the task
            // completes without the listener being removed.
            node.AddListenerForSingleValueEvent(listener);
            return listener.Result.Task;
        }

        public static DatabaseReference Ref(string path) => FirebaseDatabase.Instance.GetReference(path);

        /// <summary>
        /// Maps the boxed Java primitives the database returns to C# types, so a Java.Lang.Long 7
        /// becomes the long 7. Anything else, such as a map of children, is returned as the Java
        /// object.
        /// </summary>
        static object Unbox(Java.Lang.Object value)
        {
            switch (value)
            {
                case Java.Lang.Long l: return (long)l;
                case Java.Lang.Double d: return (double)d;
                case Java.Lang.Boolean b: return (bool)b;
                case Java.Lang.String s: return (string)s;
                default: return value;
            }
        }

        /// <summary>
        /// Derives from Java.Lang.Object so that the class can implement the Java listener
        /// interface through the binding.
        /// </summary>
        class Once : Java.Lang.Object, IValueEventListener
        {
            public TaskCompletionSource<DataSnapshot> Result { get; } = new TaskCompletionSource<DataSnapshot>();
            /// <summary>
            /// TrySet lets a later callback be ignored once the task has completed.
            /// </summary>
            public void OnCancelled(DatabaseError error) => Result.TrySetException(new System.Exception(error.Details));
            public void OnDataChange(DataSnapshot snapshot) => Result.TrySetResult(snapshot);
        }
    }
}
