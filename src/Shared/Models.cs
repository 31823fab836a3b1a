using System;
using System.Collections.Generic;

namespace RunToRace
{
    /// <summary>
    /// The answer to a sign-up or log-in: errorCode 0 on success, bNewUser when the account has no
    /// profile yet.
    /// </summary>
    public class LoginFeedBack : EventArgs
    {
        public int errorCode;
        public bool bNewUser;
        public string errorMessage;
    }

    /// <summary>
    /// The account's credentials with its profile and settings.
    /// </summary>
    public class User
    {
        public string Email;
        public string Password;

        public int unitOfMeasure;
        public int awardsWon;
        public bool gymPass;
        public int distanceFeedBackConfig;
        public double distanceFeedBackDistance;
        public int pacerAudioFeedBackConfig;
        public int vibrateFeedbackConfig;
        public int pacerSpeedSeconds;
        public double raceDistance;
        public int raceTime;
        public int timeOrRace;
        public RunPosition lastKnownPosition;
        public int startCountDown;
        public bool bEmailSubscribed;

        public bool autoPause;
        public bool autoStart;
        public int autoStartSpeed;
        public int audioOptions;
        public int pacerUnitMeasurement;
        public bool sprintFinishEnabled;
        public double sprintFinishDistance;
        public bool freeTrial;
        public bool autoLock;
        public int segmentFeedBackType;
        public int timeFeedBackMinutes;

        public bool athleteProfileSet;
        public string name;
        public int age;
        public double heightInCms;
        public double heightInInches;
        public double weightInKgs;
        public double weightInLbs;
        public int heightType;
        public int weightType;
        public int sex;
    }

    /// <summary>
    /// A place on a run, as the location service gives it.
    /// </summary>
    [Serializable]
    public class RunPosition
    {
        public RunPosition()
        {
        }

        public RunPosition(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        /// <summary>Metres above sea level.</summary>
        public double AdjustedAltitude { get; set; }
        /// <summary>Metres per second.</summary>
        public double Speed { get; set; }
        public DateTimeOffset Timestamp { get; set; }
    }

    /// <summary>
    /// One recorded position with the heart rate read with it.
    /// </summary>
    [Serializable]
    public class StorePosition
    {
        public RunPosition position;
        public double heartReading;
    }

    /// <summary>
    /// A stretch of a run between a start and a pause: its sections of positions.
    /// </summary>
    [Serializable]
    public class RunSegments
    {
        public long startTimeInMilliSeconds;
        public long endTimeInMilliSeconds;
        public int totalTimeInSeconds;
        public double distanceInMeters;
        public double pacerDistanceInMeters;
        public List<List<StorePosition>> RunSections;
    }

    /// <summary>
    /// A run's recorded track, kept in the run's file.
    /// </summary>
    [Serializable]
    public class RunDetails
    {
        public DateTime startDateTime;
        public int timeInSeconds;
        public double distanceInMeters;
        public double pacerDistanceInMeters;
        public List<List<StorePosition>> Positions;
        public List<RunSegments> AllSegments;
    }

    /// <summary>
    /// A run's summary, as kept in the database under races.
    /// </summary>
    [Serializable]
    public class RunEntry
    {
        public string id;
        public string distance;
        public string pace;
        public string duration;
        public DateTime runDateTime;
        public string title;
        public string notes;
        public int typeOfRun;
        public string pacerResult;
        public string pacerDistance;
        public string pacerSpeed;
        public bool raceUploaded;
        public string runFileName;
        public string downloadURL;
        public string distanceUnit;
        public string paceUnit;
        public string elevationgain;
        public string calories;
        public int beatpacer;
        public double metersTravelled;
        public int timeInSeconds;
        public int avgTimeInSeconds;
        public double elevationInMeters;
        public double caloriesBurned;
    }

    /// <summary>
    /// A run as the run list shows it.
    /// </summary>
    [Serializable]
    public class RunListEntry
    {
        public string databaseId;
        public DateTime runDateTime;
    }

    /// <summary>
    /// One step of a pacer script: run for a time at a pace.
    /// </summary>
    public class RunScriptEntry
    {
        public int durationInSeconds;
        /// <summary>Seconds per kilometre or mile, in the script's unit.</summary>
        public int paceInSeconds;
    }

    /// <summary>
    /// A run that one user challenges others to beat.
    /// </summary>
    public class ChallengeItem
    {
        public string uID;
        public string userId;
        public string userName;
        public int ChallengeCode;
        public string name;
        public string description;
        public string displayTitle;
        public string duration;
        public string distance;
        public long durationInSecs;
        public long distanceInMeters;
        public int TypeOfChallenge;
        public string ChallengeFileName;
        public DateTime startDateTime;
    }

    /// <summary>
    /// A receipt check's answer: code 0 is a valid subscription until date.
    /// </summary>
    public class SubscriptionStatus
    {
        public int code;
        public DateTime date;
    }
}
