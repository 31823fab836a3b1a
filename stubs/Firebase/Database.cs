// Stand-in for Firebase Realtime Database: a small working replacement, one tree in memory shared by
// all references. Writes take effect at once; listeners are called on the main thread (Looper.Post)
// with immutable snapshots, after the call that caused them returns. Nothing is sent anywhere.
using System;
using System.Collections.Generic;
using Android.Gms.Tasks;
using Android.OS;

namespace Firebase.Database
{
    public interface IValueEventListener
    {
        void OnCancelled(DatabaseError error);
        void OnDataChange(DataSnapshot snapshot);
    }

    public interface IChildEventListener
    {
        void OnCancelled(DatabaseError error);
        void OnChildAdded(DataSnapshot snapshot, string previousChildName);
        void OnChildChanged(DataSnapshot snapshot, string previousChildName);
        void OnChildMoved(DataSnapshot snapshot, string previousChildName);
        void OnChildRemoved(DataSnapshot snapshot);
    }

    public class DatabaseError : Java.Lang.Object
    {
        internal DatabaseError(string details)
        {
            Details = details;
        }

        public string Details { get; }
    }

    /// <summary>One node of the tree: a leaf value or children, never changed once made.</summary>
    sealed class Node
    {
        public readonly Java.Lang.Object Value;
        public readonly SortedDictionary<string, Node> Children;

        public Node(Java.Lang.Object value, SortedDictionary<string, Node> children)
        {
            Value = value;
            Children = children;
        }

        public static Node At(Node node, string[] path)
        {
            foreach (var key in path)
            {
                if (node == null || node.Children == null || !node.Children.TryGetValue(key, out node))
                    return null;
            }
            return node;
        }

        /// <summary>The tree with the node at path[i..] replaced; the same node when nothing changes.</summary>
        public static Node Put(Node node, string[] path, int i, Node value)
        {
            if (i == path.Length)
            {
                if (node != null && value != null && node.Children == null && node.Value.Equals(value.Value))
                    return node;
                return value;
            }
            Node old = null;
            if (node != null && node.Children != null)
                node.Children.TryGetValue(path[i], out old);
            var child = Put(old, path, i + 1, value);
            if (child == old)
                return node;
            var children = node != null && node.Children != null
                ? new SortedDictionary<string, Node>(node.Children, StringComparer.Ordinal)
                : new SortedDictionary<string, Node>(StringComparer.Ordinal);
            if (child == null)
                children.Remove(path[i]);
            else
                children[path[i]] = child;
            return children.Count == 0 ? null : new Node(null, children);
        }
    }

    public class DataSnapshot : Java.Lang.Object
    {
        readonly Node node;

        internal DataSnapshot(string key, Node node)
        {
            Key = key;
            this.node = node;
        }

        public string Key { get; }
        /// <summary>
        /// A node with children gives null in this stub, unlike Firebase, which gives the children
        /// as a map.
        /// </summary>
        public Java.Lang.Object Value => node == null ? null : node.Value;
        public long ChildrenCount => node == null || node.Children == null ? 0 : node.Children.Count;
        public bool Exists() => node != null;

        public Java.Lang.IIterable Children
        {
            get
            {
                var list = new List<Java.Lang.Object>();
                if (node != null && node.Children != null)
                {
                    foreach (var kv in node.Children)
                        list.Add(new DataSnapshot(kv.Key, kv.Value));
                }
                return new Java.Util.ListIterator(list);
            }
        }
    }

    public class FirebaseDatabase : Java.Lang.Object
    {
        sealed class Registration
        {
            public string[] Path;
            public IValueEventListener Value;
            public IChildEventListener Child;
            public bool Once;
            public bool Active = true;
        }

        const string PushChars = "-0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ_abcdefghijklmnopqrstuvwxyz";
        static readonly object gate = new object();
        static readonly List<Registration> registrations = new List<Registration>();
        static readonly int[] lastRandom = new int[12];
        static Node root;
        static long lastPushTime = -1;

        public static FirebaseDatabase Instance { get; } = new FirebaseDatabase();

        FirebaseDatabase()
        {
        }

        public DatabaseReference GetReference(string path) => new DatabaseReference(Split(new string[0], path));

        internal static string[] Split(string[] parent, string path)
        {
            var list = new List<string>(parent);
            foreach (var key in (path ?? "").Split('/'))
            {
                if (key.Length == 0)
                    continue;
                // This stub throws ArgumentException, while Firebase throws its own
                // DatabaseException for such a path.
                if (key.IndexOfAny(new[] { '.', '#', '$', '[', ']' }) >= 0)
                    throw new ArgumentException("Invalid Firebase Database path: " + path);
                list.Add(key);
            }
            return list.ToArray();
        }

        /// <summary>
        /// This stub accepts only Double, Long, Boolean and String values and throws on any other
        /// type, unlike Firebase, which also stores maps and lists as children.
        /// </summary>
        static Node Leaf(Java.Lang.Object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case Java.Lang.Double d:
                    double x = (double)d;
                    if (Math.Floor(x) == x && x >= -9.2e18 && x <= 9.2e18)
                        return new Node(new Java.Lang.Long((long)x), null);
                    return new Node(d, null);
                case Java.Lang.Long _:
                case Java.Lang.Boolean _:
                case Java.Lang.String _:
                    return new Node(value, null);
                default:
                    throw new ArgumentException("Firebase Database cannot store a " + value.GetType().Name);
            }
        }

        internal static Task Write(string[] path, IEnumerable<KeyValuePair<string, Java.Lang.Object>> values)
        {
            var edits = new List<KeyValuePair<string[], Node>>();
            foreach (var kv in values)
                edits.Add(new KeyValuePair<string[], Node>(kv.Key == null ? path : Split(path, kv.Key), Leaf(kv.Value)));
            lock (gate)
            {
                var before = root;
                foreach (var edit in edits)
                    root = Node.Put(root, edit.Key, 0, edit.Value);
                if (root != before)
                {
                    foreach (var r in registrations)
                    {
                        if (!r.Once)
                            Changed(r, Node.At(before, r.Path), Node.At(root, r.Path));
                    }
                }
            }
            // The task is already finished, unlike Firebase, where it finishes once the server has
            // taken the write.
            var task = new Task();
            task.Finish(null, null);
            return task;
        }

        // Called under the lock: posts the events one registration gets for a change at its node.
        static void Changed(Registration r, Node before, Node after)
        {
            if (before == after)
                return;
            if (r.Value != null)
            {
                Deliver(r, after);
                return;
            }
            var empty = new SortedDictionary<string, Node>(StringComparer.Ordinal);
            var old = before == null || before.Children == null ? empty : before.Children;
            var now = after == null || after.Children == null ? empty : after.Children;
            foreach (var kv in old)
            {
                if (!now.ContainsKey(kv.Key))
                {
                    var snapshot = new DataSnapshot(kv.Key, kv.Value);
                    Post(r, () => r.Child.OnChildRemoved(snapshot));
                }
            }
            string previous = null;
            foreach (var kv in now)
            {
                var snapshot = new DataSnapshot(kv.Key, kv.Value);
                string p = previous;
                if (!old.TryGetValue(kv.Key, out var was))
                    Post(r, () => r.Child.OnChildAdded(snapshot, p));
                else if (was != kv.Value)
                    Post(r, () => r.Child.OnChildChanged(snapshot, p));
                previous = kv.Key;
            }
        }

        static void Deliver(Registration r, Node node)
        {
            var snapshot = new DataSnapshot(r.Path.Length == 0 ? null : r.Path[r.Path.Length - 1], node);
            Post(r, () => r.Value.OnDataChange(snapshot));
        }

        static void Post(Registration r, Action call)
        {
            Looper.Post(() =>
            {
                lock (gate)
                {
                    if (!r.Active)
                        return;
                    if (r.Once)
                    {
                        r.Active = false;
                        registrations.Remove(r);
                    }
                }
                call();
            });
        }

        internal static void Add(string[] path, IValueEventListener value, IChildEventListener child, bool once)
        {
            if (value == null && child == null)
                throw new ArgumentNullException("listener");
            var r = new Registration { Path = path, Value = value, Child = child, Once = once };
            lock (gate)
            {
                registrations.Add(r);
                if (value != null)
                    Deliver(r, Node.At(root, path));
                else
                    Changed(r, null, Node.At(root, path));
            }
        }

        internal static void Remove(string[] path, IValueEventListener value, IChildEventListener child)
        {
            object listener = (object)value ?? child;
            if (listener == null)
                return;
            lock (gate)
            {
                foreach (var r in registrations)
                {
                    if ((value != null ? r.Value == value : r.Child == child) && string.Join("/", r.Path) == string.Join("/", path))
                        r.Active = false;
                }
                registrations.RemoveAll(r => !r.Active);
            }
        }

        /// <summary>8 characters of the time in ms, then 12 that count up within one ms.</summary>
        internal static string PushKey()
        {
            var key = new char[20];
            lock (gate)
            {
                long now = Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), lastPushTime);
                int i = 11;
                if (now == lastPushTime)
                {
                    while (i >= 0 && lastRandom[i] == 63)
                        lastRandom[i--] = 0;
                    if (i >= 0)
                        lastRandom[i]++;
                    else
                        now++;
                }
                if (now != lastPushTime)
                {
                    for (int j = 0; j < 12; j++)
                        lastRandom[j] = Random.Shared.Next(64);
                }
                lastPushTime = now;
                for (int j = 7; j >= 0; j--, now /= 64)
                    key[j] = PushChars[(int)(now % 64)];
                for (int j = 0; j < 12; j++)
                    key[8 + j] = PushChars[lastRandom[j]];
            }
            return new string(key);
        }
    }

    public class DatabaseReference : Java.Lang.Object
    {
        readonly string[] path;

        internal DatabaseReference(string[] path)
        {
            this.path = path;
        }

        public string Key => path.Length == 0 ? null : path[path.Length - 1];

        public DatabaseReference Child(string path) => new DatabaseReference(FirebaseDatabase.Split(this.path, path));

        public DatabaseReference Push() => Child(FirebaseDatabase.PushKey());

        public Task SetValue(Java.Lang.Object value)
            => FirebaseDatabase.Write(path, new[] { new KeyValuePair<string, Java.Lang.Object>(null, value) });

        public Task UpdateChildren(IDictionary<string, Java.Lang.Object> children) => FirebaseDatabase.Write(path, children);

        public Task RemoveValue() => SetValue(null);

        /// <summary>
        /// This stub does nothing here, because the whole tree is already in memory. Firebase keeps
        /// the location's data cached and synced.
        /// </summary>
        public void KeepSynced(bool keepSynced)
        {
        }

        public IValueEventListener AddValueEventListener(IValueEventListener listener)
        {
            FirebaseDatabase.Add(path, listener, null, false);
            return listener;
        }

        public IChildEventListener AddChildEventListener(IChildEventListener listener)
        {
            FirebaseDatabase.Add(path, null, listener, false);
            return listener;
        }

        public void AddListenerForSingleValueEvent(IValueEventListener listener) => FirebaseDatabase.Add(path, listener, null, true);

        public void RemoveEventListener(IValueEventListener listener) => FirebaseDatabase.Remove(path, listener, null);

        public void RemoveEventListener(IChildEventListener listener) => FirebaseDatabase.Remove(path, null, listener);
    }
}
