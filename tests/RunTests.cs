/*
 * Tests run storage through IParseMethods: saving runs with their detail files, reading them back,
 * and following changes written straight under races/<uid>. They also cover totals by period, file
 * download and upload with their stops, deletion, and image naming and sharing. The helpers build
 * a RunEntry in which only the date and metres vary, plus matching RunDetails with one position.
 * Save calls saveRace on the main thread, then waits for TheApp.Idle. Local files sit in the
 * folder NewDevice returns, and uploaded copies sit under runs/<uid> in the storage folder, so the
 * tests compare the two byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Android.Content;
using Firebase.Database;
using Xamarin.Forms;
using Xunit;

namespace RunToRace.Tests
{
    public class RunTests
    {
        static IParseMethods P => App.ParseMethods;

        /// <summary>
        /// Built on each use from the signed-in user's id, so it follows whichever user the test
        /// signed up last.
        /// </summary>
        static DatabaseReference Races => FirebaseDatabase.Instance.GetReference("races").Child(P.getParseUserID());

        static Task<DataSnapshot> Get(string path) => Db.Snapshot(Races.Child(path));

        /// <summary>
        /// An uploaded run file read as a plain file under the storage folder, so uploads can be
        /// checked with File calls.
        /// </summary>
        static string Stored(string file) => Path.Combine(Firebase.Storage.FirebaseStorage.Folder, "runs", P.getParseUserID(), file);

        static RunEntry Entry(DateTime when, double meters) => new RunEntry
        {
            distance = "5", pace = "5:00", duration = "25:00", runDateTime = when, title = "Park", notes = "easy",
            typeOfRun = 1, pacerResult = "won", pacerDistance = "5", pacerSpeed = "5:00", distanceUnit = "km",
            paceUnit = "km", elevationgain = "12", calories = "300", beatpacer = 1, metersTravelled = meters,
            timeInSeconds = 1500, avgTimeInSeconds = 300, elevationInMeters = 12.5, caloriesBurned = 300.5
        };

        /// <summary>
        /// One segment holding one position; its coordinates are what the load checks look for.
        /// </summary>
        static RunDetails Details(RunEntry entry) => new RunDetails
        {
            startDateTime = entry.runDateTime, distanceInMeters = entry.metersTravelled,
            Positions = new List<List<StorePosition>> { new List<StorePosition> { new StorePosition { position = new RunPosition(51.5, -0.12), heartReading = 140 } } }
        };

        /// <summary>
        /// Carries only the id and date, so download, upload and image naming are tested with
        /// nothing more.
        /// </summary>
        static RunListEntry ListEntry(RunEntry entry) => new RunListEntry { databaseId = entry.id, runDateTime = entry.runDateTime };

        /// <summary>Saves with upload on the main thread, as the run page does, and waits.</summary>
        static string Save(RunEntry entry)
        {
            // Result blocks until saveRace has run on the main thread, and its value is the new
            // run's database id.
            string id = Device.InvokeOnMainThreadAsync(() => P.saveRace(Details(entry), entry, true)).Result;
            TheApp.Idle();
            return id;
        }

        /// <summary>A new user on a fresh device; gives the app's folder.</summary>
        static async Task<string> NewUserAndDevice()
        {
            TheApp.Start();
            string home = TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            return home;
        }

        [Fact]
        public async Task SaveRaceKeepsTheFileTheEntryAndTheUpload()
        {
            string home = await NewUserAndDevice();
            int newRuns = 0;
            var subscriber = new object();
            // Counts NewRun messages; the two saves together must send at least four.
            MessagingCenter.Subscribe<object, string>(subscriber, "NewRun", (s, a) => newRuns++);
            foreach (var when in new[] { new DateTime(2026, 3, 1, 7, 5, 9), new DateTime(2026, 3, 2, 18, 30, 0) })
            {
                RunEntry entry = Entry(when, 5012.5);
                // The file name is the start time written as run, then yyyyMMddHHmmss, then .dat.
                string id = Save(entry), file = when.ToString("'run'yyyyMMddHHmmss'.dat'");
                Assert.Equal(file, entry.runFileName);
                // The uploaded copy must match the local file byte for byte.
                Assert.Equal(File.ReadAllBytes(Path.Combine(home, file)), File.ReadAllBytes(Stored(file)));
                // The run's node is expected to hold 24 keys.
                Assert.Equal(24, (await Get(id)).ChildrenCount);
                // raceUploaded comes back as the Java Boolean.True instance, so it is checked by
                // reference.
                Assert.Same(Java.Lang.Boolean.True, (await Get(id + "/raceUploaded")).Value);
                Assert.Equal(when, P.GetRunEntry(id).runDateTime);
                Assert.Equal(-0.12, P.LoadRun(entry).Positions[0][0].position.Longitude);
            }
            Assert.True(newRuns >= 4);
            MessagingCenter.Unsubscribe<object, string>(subscriber, "NewRun");

            // Saved through the overload without details: no file is written for its time, its
            // file name is empty and it is marked not uploaded.
            RunEntry manual = Entry(new DateTime(2026, 3, 3, 12, 0, 0), 3000);
            await Device.InvokeOnMainThreadAsync(() => P.saveRace(manual, false));
            TheApp.Idle();
            Assert.Equal("", (await Get(manual.id + "/runFileName")).Value.ToString());
            Assert.Same(Java.Lang.Boolean.False, (await Get(manual.id + "/raceUploaded")).Value);
            Assert.False(File.Exists(Path.Combine(home, "run20260303120000.dat")));
        }

        [Fact]
        public async Task LoadRunReadsAnOlderBinaryFileAndMissesAMissingOne()
        {
            string home = await NewUserAndDevice();
            RunEntry entry = Entry(new DateTime(2025, 6, 7, 8, 9, 10), 4200);
            // The detail file is written with BinaryFormatter under the name derived from the
            // date, to check that LoadRun reads that format.
            using (var stream = File.Create(Path.Combine(home, "run20250607080910.dat")))
                new BinaryFormatter().Serialize(stream, Details(entry));

            Assert.Equal(51.5, P.LoadRun(entry).Positions[0][0].position.Latitude);
            // A day later there is no file, and LoadRun gives null.
            Assert.Null(P.LoadRun(Entry(entry.runDateTime.AddDays(1), 0)));
        }

        [Fact]
        public async Task RunsFromAnotherDeviceFollowTheDatabase()
        {
            await TheApp.SignUpNewUser();
            DateTime older = new DateTime(2026, 1, 10, 9, 0, 0), newer = older.AddMonths(1);
            // Milliseconds since the Unix epoch, the form runDateTime takes in the database.
            Func<DateTime, Java.Lang.Object> millis = when => (long)(when - new DateTime(1970, 1, 1)).TotalMilliseconds;
            Func<DateTime, Dictionary<string, Java.Lang.Object>> run = when => new Dictionary<string, Java.Lang.Object>
            {
                ["distance"] = "10.0", ["runDateTime"] = millis(when), ["raceUploaded"] = true, ["metersTravelled"] = 10000.0
            };
            Races.Child("a").UpdateChildren(run(older));
            Races.Child("b").UpdateChildren(run(newer));
            // A run with an unknown key is left out and reported to Crashlytics.
            var odd = run(newer);
            odd["colour"] = "red";
            Races.Child("c").UpdateChildren(odd);
            TheApp.Idle();
            // Newest first: b before a, and c is absent even though it has the same date as b.
            Assert.Equal(new[] { "b", "a" }, P.getAllRuns().Select(r => r.id));
            Assert.Equal("b", P.GetLastRun().id);
            Assert.Equal(older, P.GetRunEntry("a").runDateTime);
            Assert.Null(P.GetRunEntry("c"));
            Assert.Contains(Crashlytics.Crashlytics.Exceptions, e => e.Message.StartsWith("Unknown item in run entry"));

            // Moving a's date past b's and then removing b makes a the last run, with the changed
            // title.
            Races.Child("a").UpdateChildren(new Dictionary<string, Java.Lang.Object> { ["title"] = "Hills", ["runDateTime"] = millis(newer.AddDays(1)) });
            Races.Child("b").RemoveValue();
            TheApp.Idle();
            Assert.Equal("Hills", P.GetRunEntry("a").title);
            Assert.Equal("a", P.GetLastRun().id);
            Assert.Null(P.GetRunEntry("b"));
            Assert.Equal(1, P.TotalRunCount());

            // Written key by key, as saveRace does: the first key alone is no run, so changes pass it by.
            Races.Child("d/id").SetValue("d");
            foreach (var kv in run(older))
                Races.Child("d").Child(kv.Key).SetValue(kv.Value);
            TheApp.Idle();
            Assert.Null(P.GetRunEntry("d"));
            // A full re-read picks d up; sorted newest first, a's moved date puts it ahead of d.
            Assert.True(await P.refreshRuns());
            Assert.Equal(new[] { "a", "d" }, P.getAllRuns().Select(r => r.id));
        }

        [Fact]
        public async Task DistanceInAYearAndTheLastTwoMonths()
        {
            await TheApp.SignUpNewUser();
            // The first of this month at 6:00; the other runs fall one month and two years
            // earlier.
            var first = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1, 6, 0, 0);
            var runs = new[] { Entry(first, 1000), Entry(first.AddMonths(-1), 200), Entry(first.AddYears(-2), 30) };
            foreach (var run in runs)
                await Device.InvokeOnMainThreadAsync(() => P.saveRace(run, false));
            TheApp.Idle();
            // Only runs within the last two months, newest first.
            Assert.Equal(new[] { runs[0].id, runs[1].id }, P.getLastTwoMonthsRuns().Select(r => r.id));
            // Sums metres travelled. In January the run one month back belongs to the previous
            // year, so the year holds 1000 metres, not 1000 + 200 = 1200.
            Assert.Equal(first.Month == 1 ? 1000 : 1200, P.DistanceInGivenYear(DateTime.Now));
            Assert.Equal(30, P.DistanceInGivenYear(first.AddYears(-2)));
        }

        [Fact]
        public async Task DeleteDownloadUploadAndTheirStops()
        {
            string home = await NewUserAndDevice();
            var when = new DateTime(2026, 4, 1, 10, 0, 0);
            RunEntry kept = Entry(when, 100), gone = Entry(when.AddDays(1), 100), manual = Entry(when.AddDays(2), 100);
            foreach (var run in new[] { kept, gone, manual })
                Save(run);
            string file = Path.Combine(home, kept.runFileName), stored = Stored(kept.runFileName);

            File.Delete(file);
            // The download restores the deleted local file from the uploaded copy.
            await P.DownloadRun(ListEntry(kept));
            Assert.Equal(File.ReadAllBytes(stored), File.ReadAllBytes(file));
            // A date with no uploaded file downloads nothing.
            await P.DownloadRun(new RunListEntry { runDateTime = when.AddYears(-1) });
            Assert.False(File.Exists(Path.Combine(home, "run20250401100000.dat")));
            File.Delete(file);
            // StopDownload follows the call at once on the main thread, so no file is written.
            await Device.InvokeOnMainThreadAsync(() => { var t = P.DownloadRun(ListEntry(kept)); P.StopDownload(); return t; });
            Assert.False(File.Exists(file));

            // With the uploaded copy removed, it only returns if an upload below completes.
            File.Delete(stored);
            bool uploading = false;
            Task<bool> second = null;
            Assert.False(await Device.InvokeOnMainThreadAsync(() =>
            {
                var t = P.UploadRun(ListEntry(gone));
                uploading = P.UploadingRun();
                // A second upload while the first is running is expected to give false at once.
                second = P.UploadRun(ListEntry(kept));
                // Stopping makes the first upload give false too, and uploading is off after idle.
                P.StopUpload();
                return t;
            }));
            Assert.True(uploading);
            Assert.False(await second);
            TheApp.Idle();
            Assert.False(P.UploadingRun());
            Assert.False(File.Exists(stored));

            // Going by the checks below, false also removes the uploaded file and true keeps it;
            // both remove the database node.
            await Device.InvokeOnMainThreadAsync(() => P.DeleteRun(gone, false));
            await Device.InvokeOnMainThreadAsync(() => P.DeleteRun(manual, true));
            TheApp.Idle();
            Assert.Equal(new[] { kept.id }, P.getAllRuns().Select(r => r.id));
            Assert.False((await Get(gone.id)).Exists());
            Assert.False((await Get(manual.id)).Exists());
            Assert.False(File.Exists(Stored(gone.runFileName)));
            Assert.True(File.Exists(Stored(manual.runFileName)));
        }

        [Fact]
        public void ImagesAreNamedSavedFoundAndShared()
        {
            var activity = TheApp.Start();
            string home = TheApp.NewDevice();
            var entry = new RunEntry { runDateTime = new DateTime(2026, 5, 6, 7, 8, 9) };
            // Image names follow the run file pattern with .png; the big image adds a big prefix,
            // and the full forms sit in the device folder.
            string name = P.ImageFileName(entry), full = Path.Combine(home, name);
            Assert.Equal("run20260506070809.png", name);
            Assert.Equal(name, P.ImageFileName(ListEntry(entry)));
            Assert.Equal("bigrun20260506070809.png", P.BigImageFileName(entry));
            Assert.Equal(full, P.ImageFileNameFull(entry));
            Assert.Equal(full, P.ImageFileNameFull(ListEntry(entry)));
            Assert.Equal(Path.Combine(home, "big" + name), P.BigImageFileNameFull(entry));
            // Gives null until an image exists for that time, then the full path.
            Assert.Null(P.MapImageFileName(entry.runDateTime));

            P.SaveImage(name, new MemoryStream(new byte[] { 1, 2, 3, 4 }));
            var png = new MemoryStream(new byte[] { 9, 8 });
            png.Position = 2;
            // The stream stands at its end, yet both bytes are written over the earlier four, so
            // SaveImage is expected to rewind the stream and replace the file.
            P.SaveImage(name, png);
            Assert.Equal(new byte[] { 9, 8 }, File.ReadAllBytes(full));
            Assert.Equal(full, P.MapImageFileName(entry.runDateTime));

            // Sharing starts a chooser titled Share around an ACTION_SEND of the png, given
            // through the app's file provider path.
            P.ShareImage(name);
            Intent chooser = activity.StartedIntents.Last();
            var send = (Intent)chooser.GetParcelableExtra(Intent.ExtraIntent);
            Assert.Equal(Intent.ActionChooser, chooser.Action);
            Assert.Equal("Share", chooser.GetStringExtra(Intent.ExtraTitle));
            Assert.Equal(Intent.ActionSend, send.Action);
            Assert.Equal("image/png", send.Type);
            Assert.Equal("content://com.runtorace.droid.fileprovider/files/" + name, send.GetParcelableExtra(Intent.ExtraStream).ToString());
        }
    }
}
