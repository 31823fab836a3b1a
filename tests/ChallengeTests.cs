/*
 * Exercises challenge sharing, accepting and challenge-run downloads against the Firebase database
 * and storage the app uses, and reads the database back through Db as a second device would. Each
 * case signs up users and starts new devices through TheApp to move between a challenger and an
 * acceptor, so one user's local files are gone before the other acts. Shared challenges are found
 * by scanning the challenges node for the challenger's userId. Accepted lists and challenge run
 * files are checked on disk and again after a round trip through the cloud.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using Firebase.Database;
using RunToRace.Droid;
using Xunit;

namespace RunToRace.Tests
{
    public class ChallengeTests
    {
        /// <summary>
        /// Wraps the Java iterator over a snapshot's children in a lazy C# sequence so foreach can
        /// walk it; each item is cast back to DataSnapshot.
        /// </summary>
        static IEnumerable<DataSnapshot> Children(DataSnapshot snapshot)
        {
            var it = snapshot.Children.Iterator();
            while (it.HasNext)
            {
                yield return (DataSnapshot)it.Next();
            }
        }

        /// <summary>The key under challenges of the one challenge that this user shared.</summary>
        static async Task<string> SharedKey(string userId)
        {
            // Every challenge's fields are scanned, and Assert.Null fails on a second challenge
            // with the same userId, so the helper also proves that a share writes exactly one
            // node.
            string key = null;
            foreach (var child in Children(await Db.Snapshot(FirebaseDatabase.Instance.GetReference("challenges"))))
            {
                foreach (var value in Children(child))
                {
                    if (value.Key == "userId" && value.Value.ToString() == userId)
                    {
                        Assert.Null(key);
                        key = child.Key;
                    }
                }
            }
            // Fails when no challenge belongs to the user, for example when the share wrote
            // nothing.
            Assert.NotNull(key);
            return key;
        }

        static ChallengeItem NewChallenge(string userId, DateTime start)
        {
            // Each field gets a distinct value so that a mix-up between fields shows in the
            // asserts; callers vary only userId and startDateTime.
            return new ChallengeItem
            {
                userId = userId,
                userName = "Ann",
                ChallengeCode = 7,
                name = "Park 5k",
                description = "Round the lake",
                displayTitle = "Beat Ann's 5k",
                duration = "25:00",
                distance = "5.00 km",
                durationInSecs = 1500,
                distanceInMeters = 5000,
                TypeOfChallenge = 2,
                ChallengeFileName = "run.dat",
                startDateTime = start
            };
        }

        static RunDetails NewRun(DateTime start)
        {
            // One section holding a single fix, which is enough for checks that reach
            // Positions[0][0].
            var point = new StorePosition { position = new RunPosition(51.5, -0.12), heartReading = 140 };
            return new RunDetails
            {
                startDateTime = start,
                timeInSeconds = 1500,
                distanceInMeters = 5000,
                Positions = new List<List<StorePosition>> { new List<StorePosition> { point } }
            };
        }

        [Fact]
        public async Task ShareAcceptAndKeepTheAcceptedListInTheCloud()
        {
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            // The freshly signed-up user is the challenger whose id goes into the shared item.
            string challenger = App.ParseMethods.getParseUserID();
            DateTime start = new DateTime(2025, 6, 1, 7, 30, 15);
            ChallengeItem item = NewChallenge(challenger, start);

            string link = await App.ParseMethods.ShareChallenge(item);

            Assert.StartsWith("https://links.striderapp.example/", link);
            string key = await SharedKey(challenger);
            DataSnapshot stored = await Db.Snapshot(FirebaseDatabase.Instance.GetReference("challenges").Child(key));
            var values = new Dictionary<string, object>();
            foreach (var child in Children(stored))
            {
                values[child.Key] = child.Value;
            }
            // Thirteen fields are stored. The stored name typeOfChallenge starts lower-case while
            // the C# property is TypeOfChallenge, so database names are not simply the property
            // names.
            Assert.Equal(13, values.Count);
            Assert.Equal("Ann", values["userName"].ToString());
            // Whole numbers come back from the database as Java.Lang.Long and have to be unboxed
            // through that type before they can be compared with a C# long.
            Assert.Equal(7L, (long)(Java.Lang.Long)values["ChallengeCode"]);
            Assert.Equal(5000L, (long)(Java.Lang.Long)values["distanceInMeters"]);
            Assert.Equal(1500L, (long)(Java.Lang.Long)values["durationInSecs"]);
            Assert.Equal(2L, (long)(Java.Lang.Long)values["typeOfChallenge"]);
            Assert.Equal("Beat Ann's 5k", values["displayTitle"].ToString());
            // The start is stored as milliseconds since the Unix epoch, with the DateTime read as
            // UTC; a start 15 seconds after the epoch would be stored as 15000.
            long millis = (long)(start - new DateTime(1970, 1, 1)).TotalMilliseconds;
            Assert.Equal(millis, (long)(Java.Lang.Long)values["startDateTime"]);

            // A second user on an empty device accepts the challenge, so the accepted list can
            // only come from what is read back by key.
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            Assert.Equal(0, await App.ParseMethods.AddAcceptedChallenge(key));
            ChallengeItem accepted = Assert.Single(SharedFunctions.Instance.LoadAcceptedChallenges());
            // The start survives the millisecond round trip because it has no fraction of a
            // second.
            Assert.Equal(start, accepted.startDateTime);
            Assert.Equal(challenger, accepted.userId);
            Assert.Equal("Round the lake", accepted.description);
            Assert.Equal(5000, accepted.distanceInMeters);

            Assert.True(await App.ParseMethods.saveChallengesListToCloud());
            // The list is uploaded as accepted.dat under challenges and the current user's id in
            // the storage folder.
            string uploaded = Path.Combine(Firebase.Storage.FirebaseStorage.Folder, "challenges", App.ParseMethods.getParseUserID(), "accepted.dat");
            Assert.True(File.Exists(uploaded));

            // A fresh device has no local list, so only the forced download can bring it back.
            TheApp.NewDevice();
            Assert.True(await App.ParseMethods.DownloadChallengeListFromCloud(true));
            Assert.Equal(start, Assert.Single(SharedFunctions.Instance.LoadAcceptedChallenges()).startDateTime);
            // The nearby-challenges query at the run's coordinates is expected to return nothing
            // here.
            Assert.Empty(await App.ParseMethods.GetChallenges(new RunPosition(51.5, -0.12)));
        }

        [Fact]
        public async Task AcceptAnswersMinusTwoForAChallengeHeldAndMinusOneForAnUnknownKey()
        {
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            string challenger = App.ParseMethods.getParseUserID();
            string first = await App.ParseMethods.ShareChallenge(NewChallenge(challenger, new DateTime(2025, 6, 2, 8, 0, 0)));
            string firstKey = await SharedKey(challenger);
            await TheApp.SignUpNewUser();
            string other = App.ParseMethods.getParseUserID();
            string second = await App.ParseMethods.ShareChallenge(NewChallenge(other, new DateTime(2025, 6, 3, 8, 0, 0)));
            // Two users share in turn, and the links they get must differ.
            Assert.NotEqual(first, second);

            TheApp.NewDevice();
            // A key answers 0 when it is accepted, -2 when it is already in the local list and -1
            // when no challenge has it; a second, different key is then accepted normally.
            Assert.Equal(0, await App.ParseMethods.AddAcceptedChallenge(firstKey));
            Assert.Equal(-2, await App.ParseMethods.AddAcceptedChallenge(firstKey));
            Assert.Equal(-1, await App.ParseMethods.AddAcceptedChallenge("-NoSuchChallenge000"));
            Assert.Equal(0, await App.ParseMethods.AddAcceptedChallenge(await SharedKey(other)));
            // Only the two successful accepts are kept; the refused ones add nothing.
            Assert.Equal(2, SharedFunctions.Instance.LoadAcceptedChallenges().Count);
        }

        [Fact]
        public async Task DownloadListWithoutForceKeepsTheLocalFileAndAnswersAtOnce()
        {
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            // With no local list and no force, the call answers false.
            Assert.False(await App.ParseMethods.DownloadChallengeListFromCloud(false));
            SharedFunctions.Instance.SaveAcceptedChallenges(new List<ChallengeItem>());

            // Once a local list file exists, even an empty one, the unforced call returns a task
            // that has already completed, with true.
            Task<bool> download = App.ParseMethods.DownloadChallengeListFromCloud(false);

            Assert.True(download.IsCompleted);
            Assert.True(await download);
        }

        [Fact]
        public async Task ChallengeRunIsSavedLoadedAndDownloadedFromTheChallenger()
        {
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            string challenger = App.ParseMethods.getParseUserID();
            DateTime start = new DateTime(2025, 6, 4, 18, 5, 9);
            var entry = new RunEntry { runDateTime = start, distance = "5.00", duration = "25:00" };
            // The download further down needs this run to reach storage first, so Idle waits for
            // the app's pending work before the user changes.
            App.ParseMethods.saveRace(NewRun(start), entry, true);
            TheApp.Idle();

            await TheApp.SignUpNewUser();
            string home = TheApp.NewDevice();
            ChallengeItem item = NewChallenge(challenger, start);
            // A new device has no file for the item until it is downloaded.
            Assert.False(App.ParseMethods.DoesChallangeFileExist(item));
            await App.ParseMethods.DownloadChallenge(item);
            // The file lands in a folder named for the challenger's id under the home folder. Its
            // name is "run" plus the item's start as yyyyMMddHHmmss, then ".dat".
            Assert.True(File.Exists(Path.Combine(home, challenger, "run20250604180509.dat")));
            Assert.True(App.ParseMethods.DoesChallangeFileExist(item));
            RunDetails downloaded = App.ParseMethods.LoadChallenge(item);
            Assert.Equal(start, downloaded.startDateTime);
            Assert.Equal(5000, downloaded.distanceInMeters);
            // The challenger's file as an older app wrote it loads; one of another type is refused.
            string downloadedFile = Path.Combine(home, challenger, "run20250604180509.dat");
            // Overwriting the downloaded file with a RunDetails serialised by BinaryFormatter
            // checks that LoadChallenge still reads that format.
            using (var stream = File.Create(downloadedFile))
                new BinaryFormatter().Serialize(stream, NewRun(start));
            Assert.Equal(51.5, App.ParseMethods.LoadChallenge(item).Positions[0][0].position.Latitude);
            // A BinaryFormatter file holding a RunEntry must load as null and log a Crashlytics
            // exception that names the type.
            using (var stream = File.Create(downloadedFile))
                new BinaryFormatter().Serialize(stream, new RunEntry { runDateTime = start });
            Assert.Null(App.ParseMethods.LoadChallenge(item));
            Assert.Contains(Crashlytics.Crashlytics.Exceptions, e => e.Message == "Not a type of a run file: RunToRace.RunEntry");

            // One day later than the uploaded run, so storage holds no file for this item.
            ChallengeItem missing = NewChallenge(challenger, start.AddDays(1));
            // Downloading a run that doesn't exist leaves no local file, and LoadChallenge then
            // returns null instead of throwing.
            await App.ParseMethods.DownloadChallenge(missing);
            Assert.False(App.ParseMethods.DoesChallangeFileExist(missing));
            Assert.Null(App.ParseMethods.LoadChallenge(missing));

            // SaveChallengeData writes the run under the challenger's folder, named for the run's
            // own start. That start matches the missing item's, so the item now exists and loads.
            App.ParseMethods.SaveChallengeData(challenger, NewRun(start.AddDays(1)));
            Assert.True(App.ParseMethods.DoesChallangeFileExist(missing));
            RunDetails saved = App.ParseMethods.LoadChallenge(missing);
            Assert.Equal(start.AddDays(1), saved.startDateTime);
            Assert.Equal(51.5, saved.Positions[0][0].position.Latitude);
        }
    }
}
