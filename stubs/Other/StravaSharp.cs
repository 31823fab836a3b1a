// Stand-in for the StravaSharp client: uploads land in a local folder (Client.ServerFolder) that
// stands in for Strava's servers, as "<id>.<gpx|fit|tcx>" with "<id>.json" beside it.
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace StravaSharp
{
    /// <summary>
    /// Upload numbers each upload one above the highest numbered .json record already in
    /// Client.ServerFolder, under a lock shared by every client, and GetUploadStatus reads that
    /// record back. Both answer with an Error, and write or read nothing, when the authenticator
    /// has no access token. A status query on a stored record always reports ready, with ActivityId
    /// 1000000000 plus the upload id.
    /// </summary>
    public interface IAuthenticator
    {
        string AccessToken { get; }
    }

    public enum ActivityType
    {
        Ride,
        Run,
        Walk
    }

    public enum DataType
    {
        Fit,
        Gpx,
        Tcx
    }

    public class UploadStatus
    {
        public long Id { get; set; }
        public string Error { get; set; }
        public string Status { get; set; }
        public long ActivityId { get; set; }
        public bool IsReady { get; set; }
    }

    public class Client
    {
        public Client(IAuthenticator authenticator)
        {
            Activities = new ActivityClient(authenticator);
        }

        public static string ServerFolder { get; set; } = Path.Combine(Path.GetTempPath(), "strava-server");

        public ActivityClient Activities { get; }
    }

    public class ActivityClient
    {
        static readonly object gate = new object();
        readonly IAuthenticator authenticator;

        internal ActivityClient(IAuthenticator authenticator)
        {
            this.authenticator = authenticator;
        }

        public Task<UploadStatus> Upload(ActivityType activityType, DataType dataType, Stream stream, string fileName,
            string name, string description, bool isPrivate, bool isCommute)
        {
            if (string.IsNullOrEmpty(authenticator?.AccessToken))
                return Task.FromResult(new UploadStatus { Error = "Authorization Error" });
            return Task.Run(() =>
            {
                string folder = Client.ServerFolder;
                long id;
                lock (gate)
                {
                    Directory.CreateDirectory(folder);
                    id = 1;
                    foreach (string file in Directory.GetFiles(folder, "*.json"))
                    {
                        if (long.TryParse(Path.GetFileNameWithoutExtension(file), out long used) && used >= id)
                            id = used + 1;
                    }
                    using (var data = new FileStream(Path.Combine(folder, id + "." + dataType.ToString().ToLowerInvariant()), FileMode.Create))
                        stream.CopyTo(data);
                    var record = new UploadRecord
                    {
                        Id = id,
                        FileName = fileName,
                        DataType = dataType.ToString(),
                        ActivityType = activityType.ToString(),
                        Name = name,
                        Description = description,
                        IsPrivate = isPrivate,
                        IsCommute = isCommute
                    };
                    File.WriteAllText(Path.Combine(folder, id + ".json"), JsonSerializer.Serialize(record));
                }
                return new UploadStatus
                {
                    Id = id,
                    Status = "Your activity is still being processed.",
                    IsReady = false,
                    ActivityId = 0
                };
            });
        }

        public Task<UploadStatus> GetUploadStatus(long id)
        {
            if (string.IsNullOrEmpty(authenticator?.AccessToken))
                return Task.FromResult(new UploadStatus { Id = id, Error = "Authorization Error" });
            return Task.Run(() =>
            {
                string path = Path.Combine(Client.ServerFolder, id + ".json");
                UploadRecord record;
                lock (gate)
                {
                    if (!File.Exists(path))
                        return new UploadStatus { Id = id, Error = "Upload not found" };
                    record = JsonSerializer.Deserialize<UploadRecord>(File.ReadAllText(path));
                }
                return new UploadStatus
                {
                    Id = id,
                    Status = "Your activity is ready.",
                    IsReady = true,
                    ActivityId = 1000000000 + id
                };
            });
        }

        sealed class UploadRecord
        {
            public long Id { get; set; }
            public string FileName { get; set; }
            public string DataType { get; set; }
            public string ActivityType { get; set; }
            public string Name { get; set; }
            public string Description { get; set; }
            public bool IsPrivate { get; set; }
            public bool IsCommute { get; set; }
        }
    }

    public static class Extensions
    {
        /// <summary>Whole seconds since 1970-01-01 UTC.</summary>
        public static long GetSecondsSinceUnixEpoch(this DateTime time)
        {
            // ToUniversalTime converts both Local and Unspecified times from local time; Utc is kept as is.
            DateTime utc = time.ToUniversalTime();
            return (utc.Ticks - DateTime.UnixEpoch.Ticks) / TimeSpan.TicksPerSecond;
        }
    }
}
