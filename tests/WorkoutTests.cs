/*
 * Covers the training calls of App.ParseMethods: the four pacer scripts, training plans with their
 * stale flag and cloud copy, and workouts with ids, saving, listing, sorting and download. Each
 * test starts the app on a new device and signs up a new user. Cloud copies are read as files
 * under the storage folder by folder, user id and name, and local copies under TheApp.Home. The
 * workout tests delete the workouts they saved, and the list test first clears any it finds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using RunToRace.Training;
using Xamarin.Essentials;
using Xunit;

namespace RunToRace.Tests
{
    public class WorkoutTests
    {
        /// <summary>
        /// Takes values in pairs of duration then pace, so the count must be even.
        /// </summary>
        static List<RunScriptEntry> Steps(params int[] values)
        {
            var steps = new List<RunScriptEntry>();
            for (int i = 0; i < values.Length; i += 2)
                steps.Add(new RunScriptEntry { durationInSeconds = values[i], paceInSeconds = values[i + 1] });
            return steps;
        }

        /// <summary>
        /// Flattens steps so that lists compare as strings; Steps(60, 240, 90, 420) gives
        /// 60@240;90@420.
        /// </summary>
        static string Text(List<RunScriptEntry> steps) => string.Join(";", steps.Select(s => s.durationInSeconds + "@" + s.paceInSeconds));

        static string Cloud(string folder, string file) => Path.Combine(Firebase.Storage.FirebaseStorage.Folder, folder, App.ParseMethods.getParseUserID(), file);

        static string Local(string file) => Path.Combine(TheApp.Home, file);

        [Fact]
        public async Task EachPacerScriptLoadsWhatWasSavedAndIsEmptyWithoutAFile()
        {
            TheApp.Start();
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            var p = App.ParseMethods;
            // Each script is a save and load pair with its own steps, so a script saved over
            // another's shows up in the last comparison.
            var scripts = new (Action<List<RunScriptEntry>> save, Func<List<RunScriptEntry>> load, List<RunScriptEntry> steps)[]
            {
                (p.SaveTempoScript, p.LoadTempoScript, Steps(600, 330, 1200, 270, 300, 360)),
                (p.SaveSimpleIntervalScript, p.LoadSimpleIntervalScript, Steps(60, 240, 90, 420)),
                (p.SaveIntervalScript, p.LoadIntervalScript, Steps(400, 250, 200, 400, 800, 260)),
                (p.SaveWalkingScript, p.LoadWalkingScript, Steps(1800, 600)),
            };

            // With nothing saved yet, each load gives an empty list.
            foreach (var script in scripts)
                Assert.Empty(script.load());
            // All are saved before any is loaded, so each load must return only its own steps.
            foreach (var script in scripts)
                script.save(script.steps);
            foreach (var script in scripts)
                Assert.Equal(Text(script.steps), Text(script.load()));
        }

        [Fact]
        public async Task TrainingPlansSaveLocallyAsStaleUploadLaterOrAtOnceAndDownloadOnAFreshDevice()
        {
            TheApp.Start();
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            var p = App.ParseMethods;
            string cloud = Cloud("training", "trainingplans.dat");

            var plans = new List<TrainingPlan> { new TrainingPlan { name = "10k in 8 weeks" }, new TrainingPlan { name = "First marathon" } };
            // true saves only on the device and sets STALEPLANS; the cloud file appears only after
            // UploadStaleTrainingPlans.
            await p.SaveTrainingPlans(plans, true);
            Assert.True(File.Exists(Local("trainingplans.dat")));
            Assert.True(Preferences.Get("STALEPLANS", false));
            Assert.False(File.Exists(cloud));

            await p.UploadStaleTrainingPlans();
            Assert.Equal(File.ReadAllText(Local("trainingplans.dat")), File.ReadAllText(cloud));

            plans.Add(new TrainingPlan { name = "Half marathon" });
            // false uploads at once.
            await p.SaveTrainingPlans(plans, false);
            Assert.Contains("Half marathon", File.ReadAllText(cloud));

            // A new device has no plans until DownloadTrainingPlans copies them down.
            TheApp.NewDevice();
            Assert.Empty(p.LoadTrainingPlans());
            await p.DownloadTrainingPlans();
            Assert.Equal(new[] { "10k in 8 weeks", "First marathon", "Half marathon" }, p.LoadTrainingPlans().Select(t => t.name));

            // A user with no plans in the cloud: the download fails and the device keeps none.
            await TheApp.SignUpNewUser();
            TheApp.NewDevice();
            await p.DownloadTrainingPlans();
            Assert.Empty(p.LoadTrainingPlans());
        }

        [Fact]
        public async Task WorkoutsSaveGetAndDeleteOnTheDeviceAndInTheCloud()
        {
            TheApp.Start();
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            var p = App.ParseMethods;
            // A given id comes back unchanged, while null or empty gets a new non-empty id; here
            // the three are distinct.
            Assert.Equal("given-id", p.GetWorkOutId("given-id"));
            string a = p.GetWorkOutId(null), b = p.GetWorkOutId(string.Empty), c = p.GetWorkOutId(null);
            Assert.Equal(3, new[] { a, b, c }.Where(id => !string.IsNullOrEmpty(id)).Distinct().Count());

            // The last argument is the unit: 1 here and 0 for hills, shown as km and mi in the
            // distance text.
            Assert.True(await p.saveWorkOut(a, "Tempo", "Steady then fast", 8000, 2400, 4, Steps(600, 330, 1800, 280), 1));
            Assert.True(await p.saveWorkOut(b, "Hills", "Six repeats", 3000, 5400, 5, Steps(60, 240, 90, 420), 0));
            // Zero distance and time with a null script; the three extra arguments come back as
            // pacerSpeed 600, sprintFinish true and sprintFinishDistance 200.
            Assert.True(await p.saveWorkOut(c, "Walk", "Brisk", 0, 0, 7, null, 1, 600, true, 200));

            // Each save writes both the local and the cloud workouts.dat.
            foreach (string file in new[] { Local("workouts.dat"), Cloud("workouts", "workouts.dat") })
                Assert.All(new[] { a, b, c }, id => Assert.Contains(id, File.ReadAllText(file)));
            WorkoutDetails tempo = p.GetWorkOut(a), hills = p.GetWorkOut(b), walk = p.GetWorkOut(c);
            // 8000 m in km gives 8.00 km, and 2400 s gives 0:40:00; for hills, 3000 m in miles
            // gives 1.86 mi and 5400 s gives 1:30:00.
            Assert.Equal(("Tempo", 4, "8.00 km", "0:40:00"), (tempo.name, tempo.EntryType, tempo.distanceText, tempo.timeText));
            Assert.Equal("600@330;1800@280", Text(tempo.dayEntry.PlanScript));
            Assert.Equal(("1.86 mi", "1:30:00"), (hills.distanceText, hills.timeText));
            // Zero distance and time give empty texts, and the null script loads as an empty one.
            Assert.Equal((string.Empty, string.Empty, 600, true, 200), (walk.distanceText, walk.timeText, walk.pacerSpeed, walk.sprintFinish, walk.sprintFinishDistance));
            Assert.Empty(walk.dayEntry.PlanScript);
            Assert.Null(p.GetWorkOut("no-such-workout"));

            // Deleting removes the workout from both files as well as from lookups.
            Assert.True(await p.deleteWorkOut(b));
            Assert.Null(p.GetWorkOut(b));
            foreach (string file in new[] { Local("workouts.dat"), Cloud("workouts", "workouts.dat") })
                Assert.DoesNotContain(b, File.ReadAllText(file));
            Assert.True(await p.deleteWorkOut(a));
            Assert.True(await p.deleteWorkOut(c));
        }

        [Fact]
        public async Task WorkoutListSortsBothWaysMarksTheSelectedOneAndEndsWithTheAddEntry()
        {
            TheApp.Start();
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            var p = App.ParseMethods;
            // The free-running entry has a null id and is not a saved workout, so it is skipped.
            foreach (string id in p.GetWorkOuts().Select(w => w.id).Where(id => id != null).ToList())
                Assert.True(await p.deleteWorkOut(id));

            // With no workouts the list holds the selected free-running entry and then a
            // placeholder.
            var empty = p.GetWorkOuts(0, 1);
            Assert.Equal(new[] { "Free Running", "No workouts created" }, empty.Select(w => w.name));
            Assert.Equal("Press Plus button to create a workout", empty[1].description);
            Assert.Equal(new[] { true, false }, empty.Select(w => w.Selected));

            string a = p.GetWorkOutId(null), b = p.GetWorkOutId(null), c = p.GetWorkOutId(null);
            await p.saveWorkOut(a, "A", "", 8000, 1800, 5, null, 1);
            await p.saveWorkOut(b, "B", "", 3000, 3000, 7, null, 1);
            await p.saveWorkOut(c, "C", "", 5000, 2400, 4, null, 1);
            // The workouts differ in distance, time and type, so each filter gives its own order;
            // a second argument of 0 gives each order reversed.
            var orders = new[] { new[] { a, b, c }, new[] { a, c, b }, new[] { b, c, a }, new[] { c, a, b } };
            for (int filter = 0; filter < 4; filter++)
            {
                // Skip(1) and SkipLast(1) drop the free-running entry at the head and the add
                // entry at the end.
                Assert.Equal(orders[filter], p.GetWorkOuts(filter, 1).Skip(1).SkipLast(1).Select(w => w.id));
                Assert.Equal(Enumerable.Reverse(orders[filter]), p.GetWorkOuts(filter, 0).Skip(1).SkipLast(1).Select(w => w.id));
            }

            var list = p.GetWorkOuts(0, 1);
            Assert.Equal(new[] { "pacer_freerun", "pacer_interval", "pacer_walking", "pacer_tempo", "grey_plus" }, list.Select(w => w.ImgName));
            Assert.Equal(("Select a workout from the list above", "Or press the Plus button to create a new workout"), (list[4].name, list[4].description));
            Assert.Equal(Xamarin.Forms.Color.FromHex("BBDEFB"), list[0].BGColor);
            Assert.Equal(new[] { true, false, false, false, false }, list.Select(w => w.Selected));

            // The selected row comes from the SelectedWorkout preference: it is marked and
            // coloured BBDEFB, and the others are white.
            Preferences.Set("SelectedWorkout", b);
            list = p.GetWorkOuts(0, 1);
            Assert.Equal(new[] { false, false, true, false, false }, list.Select(w => w.Selected));
            Assert.Equal(Xamarin.Forms.Color.FromHex("BBDEFB"), list[2].BGColor);
            Assert.Equal(Xamarin.Forms.Color.White, list[0].BGColor);
            // Without arguments there is no add entry, and the workouts follow in save order.
            Assert.Equal(new string[] { null, a, b, c }, p.GetWorkOuts().Select(w => w.id));

            // The start-run list: the training plans first, then the workouts as the list sorts them.
            await p.SaveTrainingPlans(new List<TrainingPlan> { new TrainingPlan { name = "5k" }, new TrainingPlan { name = "10k" } }, true);
            // Type 1 rows carry a plan and its index, and type 0 rows carry a workout.
            var start = p.GetStartRun(2, 1);
            Assert.Equal(new[] { "1 5k 0", "1 10k 1" }, start.Take(2).Select(s => s.type + " " + s.plan.name + " " + s.planIndex));
            Assert.Equal(p.GetWorkOuts(2, 1).Select(w => w.id), start.Skip(2).Select(s => s.workout.id));
            Assert.All(start.Skip(2), s => Assert.Equal(0, s.type));

            foreach (string id in new[] { a, b, c })
                await p.deleteWorkOut(id);
        }

        [Fact]
        public async Task DownloadWorkoutsReadsTheLocalFileUnlessForcedElseTheCloud()
        {
            TheApp.Start();
            TheApp.NewDevice();
            await TheApp.SignUpNewUser();
            var p = App.ParseMethods;
            string a = p.GetWorkOutId(null), b = p.GetWorkOutId(null);
            await p.saveWorkOut(a, "Kept", "", 5000, 1500, 1, null, 1);
            await p.saveWorkOut(b, "Dropped", "", 3000, 900, 2, null, 1);
            string firstDevice = TheApp.Home;

            // On a second device b is deleted: the cloud loses it, the first device's file keeps it.
            TheApp.NewDevice();
            await p.deleteWorkOut(b);
            // Back on the first device, an unforced download keeps the local file, so b is still
            // found.
            TheApp.UseHome(firstDevice);
            Assert.True(await p.DownloadWorkouts(false));
            Assert.NotNull(p.GetWorkOut(b));

            TheApp.NewDevice();
            // A new device has no local file; forcing reads the cloud copy, which lacks b.
            Assert.True(await p.DownloadWorkouts(true));
            Assert.True(File.Exists(Local("workouts.dat")));
            Assert.NotNull(p.GetWorkOut(a));
            Assert.Null(p.GetWorkOut(b));
            await p.deleteWorkOut(a);
        }
    }
}
