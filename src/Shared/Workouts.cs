/*
 * Holds the data behind the workout and start-run lists: a workout's texts, pacer settings and
 * display state, the plan and plan day it may come from, and a start-run line that is either a
 * plan or a workout. Workout lists are ordered by comparers that share one base. Each subclass
 * picks a key, and the base compares the keys and flips the sign unless ascending was asked for.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RunToRace
{
    /// <summary>
    /// A workout in the list: its pacer type (EntryType), texts, and how the list shows it.
    /// </summary>
    public class WorkoutDetails
    {
        /// <summary>
        /// Copies each argument into the field of the same name. ImgName, Selected and BGColor are
        /// not set here and keep their defaults (null, false and the default Color).
        /// </summary>
        public WorkoutDetails(string id, string name, string description, string distanceText, string timeText, int EntryType, int index, double distance, int duration, RunToRace.Training.PlanDayEntry dayEntry, int pacerSpeed, bool sprintFinish, int sprintFinishDistance)
        {
            this.id = id;
            this.name = name;
            this.description = description;
            this.distanceText = distanceText;
            this.timeText = timeText;
            this.EntryType = EntryType;
            this.index = index;
            this.distance = distance;
            this.duration = duration;
            this.dayEntry = dayEntry;
            this.pacerSpeed = pacerSpeed;
            this.sprintFinish = sprintFinish;
            this.sprintFinishDistance = sprintFinishDistance;
        }

        public string id;
        public string name;
        public string description;
        public string distanceText;
        public string timeText;
        public int EntryType;
        public int index;
        public double distance;
        public int duration;
        public RunToRace.Training.PlanDayEntry dayEntry;
        public int pacerSpeed;
        public bool sprintFinish;
        public int sprintFinishDistance;

        public string ImgName;
        public bool Selected;
        /// <summary>
        /// Kept out of JSON, so a workout read back from JSON has the default Color.
        /// </summary>
        [JsonIgnore]
        public Xamarin.Forms.Color BGColor;
    }

    /// <summary>
    /// Orders workouts by a key; ascordesc 1 is ascending, anything else descending.
    /// </summary>
    public abstract class WorkOutSorter : IComparer<WorkoutDetails>
    {
        readonly int ascordesc;

        protected WorkOutSorter(int ascordesc)
        {
            this.ascordesc = ascordesc;
        }

        /// <summary>
        /// Each subclass returns one field as the key. The boxed keys must be of one type, or
        /// CompareTo throws, and a null workout throws when its field is read.
        /// </summary>
        protected abstract IComparable Key(WorkoutDetails workout);

        public int Compare(WorkoutDetails x, WorkoutDetails y)
        {
            int result = Key(x).CompareTo(Key(y));
            // Durations 300 and 600 compare as -1. With ascordesc 1 the -1 is kept and 300 sorts
            // first, while with 0 or 2 it becomes 1 and 600 sorts first.
            return ascordesc == 1 ? result : -result;
        }
    }

    /// <summary>The list's own order: the order the workouts were made in.</summary>
    public class WorkOutDefaultSorter : WorkOutSorter
    {
        public WorkOutDefaultSorter(int ascordesc) : base(ascordesc) { }
        protected override IComparable Key(WorkoutDetails workout) => workout.index;
    }

    public class WorkOutTimeSorter : WorkOutSorter
    {
        public WorkOutTimeSorter(int ascordesc) : base(ascordesc) { }
        protected override IComparable Key(WorkoutDetails workout) => workout.duration;
    }

    public class WorkOutDistanceSorter : WorkOutSorter
    {
        public WorkOutDistanceSorter(int ascordesc) : base(ascordesc) { }
        /// <summary>
        /// The key is a boxed double, and Double.CompareTo puts NaN before every number, so a NaN
        /// distance sorts first when ascending.
        /// </summary>
        protected override IComparable Key(WorkoutDetails workout) => workout.distance;
    }

    public class WorkOutTypeSorter : WorkOutSorter
    {
        public WorkOutTypeSorter(int ascordesc) : base(ascordesc) { }
        protected override IComparable Key(WorkoutDetails workout) => workout.EntryType;
    }
}

namespace RunToRace.Training
{
    /// <summary>
    /// A training plan the user follows.
    /// </summary>
    public class TrainingPlan
    {
        public string name;
    }

    /// <summary>
    /// One day's workout in a plan, with its pacer script.
    /// </summary>
    public class PlanDayEntry
    {
        public string name;
        public string description;
        public int dayOfWeek;
        public bool bCompleted;
        public List<RunScriptEntry> PlanScript;
    }

    public static class Trainingroot
    {
        /// <summary>
        /// A static list shared by all code, which stays null until something assigns it.
        /// </summary>
        public static List<TrainingPlan> trainingsPlans;
    }
}

namespace RunToRace.Run
{
    /// <summary>
    /// One line of the start-run list: a training plan (type 1) or a workout (type 0).
    /// </summary>
    public class StartRunDisplayDetails
    {
        /// <summary>
        /// Both a workout and a plan are taken and stored as given, so the one that type does not
        /// use may be null.
        /// </summary>
        public StartRunDisplayDetails(int type, WorkoutDetails workout, RunToRace.Training.TrainingPlan plan, int planIndex)
        {
            this.type = type;
            this.workout = workout;
            this.plan = plan;
            this.planIndex = planIndex;
        }

        public int type;
        public WorkoutDetails workout;
        public RunToRace.Training.TrainingPlan plan;
        public int planIndex;
    }
}
