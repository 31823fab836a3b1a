// Stand-in for Firebase Storage: a small working replacement that keeps each object as a file under
// FirebaseStorage.Folder, which plays the server. A transfer starts after TransferDelay on a
// background thread, so a Cancel() made right after the call wins; task listeners run on the main
// thread through Task.Finish.
using System;
using System.IO;

namespace Firebase.Storage
{
    public interface IOnProgressListener
    {
        void OnProgress(Java.Lang.Object snapshot);
    }

    public class StorageException : Java.Lang.Exception
    {
        internal StorageException(string message, int errorCode) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; }

        internal static StorageException NotFound() => new StorageException("Object does not exist at location.", -13010);
    }

    public class FirebaseStorage : Java.Lang.Object
    {
        public static FirebaseStorage Instance { get; } = new FirebaseStorage();
        public static string Folder { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "firebase-storage");
        public static TimeSpan TransferDelay { get; set; } = TimeSpan.FromMilliseconds(50);

        FirebaseStorage()
        {
        }

        public StorageReference Reference { get; } = new StorageReference("");
    }

    public class StorageReference : Java.Lang.Object
    {
        internal StorageReference(string path)
        {
            Path = "/" + path;
        }

        /// <summary>The object's path in the bucket, such as "/runs/uid/run.dat".</summary>
        public string Path { get; }

        public StorageReference Child(string path)
        {
            string joined = Path.Substring(1);
            foreach (var name in (path ?? "").Split('/'))
            {
                if (name.Length == 0)
                    continue;
                if (name == "." || name == "..")
                    throw new ArgumentException("Invalid storage path: " + path);
                joined = joined.Length == 0 ? name : joined + "/" + name;
            }
            return new StorageReference(joined);
        }

        internal string File => System.IO.Path.Combine(FirebaseStorage.Folder, Path.Substring(1).Replace('/', System.IO.Path.DirectorySeparatorChar));

        public UploadTask PutFile(Android.Net.Uri fileUri)
        {
            var task = new UploadTask();
            task.Start(fileUri.Path, File, false, size => new UploadTask.TaskSnapshot(size, this));
            return task;
        }

        public FileDownloadTask GetFile(Java.IO.File destination)
        {
            var task = new FileDownloadTask();
            task.Start(File, destination.AbsolutePath, true, size => new FileDownloadTask.TaskSnapshot(size));
            return task;
        }

        public async System.Threading.Tasks.Task DeleteAsync()
        {
            await System.Threading.Tasks.Task.Delay(FirebaseStorage.TransferDelay).ConfigureAwait(false);
            string file = File;
            if (!System.IO.File.Exists(file))
                throw StorageException.NotFound();
            System.IO.File.Delete(file);
        }
    }

    public abstract class StorageTask : Android.Gms.Tasks.Task
    {
        readonly object gate = new object();
        bool stopped;

        internal StorageTask()
        {
        }


        /// <summary>Stops the transfer if it has not finished; true if it was still running.</summary>
        public bool Cancel()
        {
            lock (gate)
            {
                if (stopped)
                    return false;
                stopped = true;
            }
            Finish(null, new StorageException("The operation was cancelled.", -13040), true);
            return true;
        }

        internal void Start(string source, string target, bool sourceIsObject, Func<long, Java.Lang.Object> snapshot)
        {
            Android.OS.Looper.BeginBackgroundWork();
            System.Threading.Tasks.Task.Delay(FirebaseStorage.TransferDelay).ContinueWith(_ =>
            {
                try
                {
                    Transfer(source, target, sourceIsObject, snapshot);
                }
                finally
                {
                    Android.OS.Looper.EndBackgroundWork();
                }
            }, System.Threading.Tasks.TaskScheduler.Default);
        }

        // Copies to a part file first, so that a cancel during the copy leaves the target untouched.
        void Transfer(string source, string target, bool sourceIsObject, Func<long, Java.Lang.Object> snapshot)
        {
            lock (gate)
            {
                if (stopped)
                    return;
            }
            string part = target + "." + Guid.NewGuid().ToString("N") + ".part";
            Java.Lang.Exception error = null;
            long size = 0;
            try
            {
                if (!System.IO.File.Exists(source))
                    throw sourceIsObject ? StorageException.NotFound() : new FileNotFoundException("No such file: " + source);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                System.IO.File.Copy(source, part);
                size = new FileInfo(part).Length;
                lock (gate)
                {
                    if (stopped)
                    {
                        System.IO.File.Delete(part);
                        return;
                    }
                    System.IO.File.Move(part, target, true);
                    stopped = true;
                }
            }
            catch (System.Exception e)
            {
                error = e as StorageException ?? new StorageException(e.Message, -13000);
                try
                {
                    System.IO.File.Delete(part);
                }
                catch (System.Exception)
                {
                }
                lock (gate)
                {
                    if (stopped)
                        return;
                    stopped = true;
                }
            }
            Finish(error == null ? snapshot(size) : null, error);
        }
    }

    public class UploadTask : StorageTask
    {
        internal UploadTask()
        {
        }

        public class TaskSnapshot : Java.Lang.Object
        {
            /// <summary>
            /// The storage reference is ignored, so this snapshot has neither the Storage nor the
            /// Metadata that a real upload snapshot gives.
            /// </summary>
            internal TaskSnapshot(long size, StorageReference storage)
            {
                // Both counts are the final size, reported once when the copy has ended. Real
                // snapshots report the bytes moved so far while the transfer runs.
                BytesTransferred = size;
                TotalByteCount = size;
            }

            public long BytesTransferred { get; }
            public long TotalByteCount { get; }
        }
    }

    public class FileDownloadTask : StorageTask
    {
        internal FileDownloadTask()
        {
        }

        public class TaskSnapshot : Java.Lang.Object
        {
            internal TaskSnapshot(long size)
            {
                BytesTransferred = size;
                TotalByteCount = size;
            }

            public long BytesTransferred { get; }
            public long TotalByteCount { get; }
        }
    }
}
