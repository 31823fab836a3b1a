using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace RunToRace
{
    /// <summary>
    /// Helpers the shared pages and the platform code both use.
    /// </summary>
    public class SharedFunctions
    {
        public static SharedFunctions Instance { get; } = new SharedFunctions();

        const double EarthRadiusInMeters = 6371000.0;
        const double MetersInMile = 1609.344;
        const string AcceptedChallengesFile = "accepted.dat";

        /// <summary>
        /// The great-circle distance between two stored positions, in metres.
        /// </summary>
        public double CalculateDistanceInMetersAlt(StorePosition from, StorePosition to)
        {
            double lat1 = from.position.Latitude * Math.PI / 180.0;
            double lat2 = to.position.Latitude * Math.PI / 180.0;
            double dLat = lat2 - lat1;
            double dLon = (to.position.Longitude - from.position.Longitude) * Math.PI / 180.0;
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            return EarthRadiusInMeters * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Metres as text in the user's unit: 0 miles, otherwise kilometres.
        /// </summary>
        public string DistanceToString(double distanceInMeters, bool showUnit, int unitOfMeasure)
        {
            bool miles = unitOfMeasure == 0;
            double distance = miles ? distanceInMeters / MetersInMile : distanceInMeters / 1000.0;
            string text = distance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
            if (showUnit)
            {
                text += miles ? " mi" : " km";
            }
            return text;
        }

        /// <summary>
        /// Seconds as m:ss, or h:mm:ss when showHours is set or the time passes an hour.
        /// </summary>
        public static string secondsToTimeString(int seconds, bool showHours)
        {
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            if (showHours || time.TotalHours >= 1)
            {
                return string.Format("{0}:{1:d2}:{2:d2}", (int)time.TotalHours, time.Minutes, time.Seconds);
            }
            return string.Format("{0}:{1:d2}", time.Minutes, time.Seconds);
        }

        /// <summary>
        /// The challenges the user accepted, from accepted.dat in the app's folder.
        /// </summary>
        public List<ChallengeItem> LoadAcceptedChallenges()
        {
            string path = AcceptedChallengesPath();
            if (!File.Exists(path))
            {
                return new List<ChallengeItem>();
            }
            return JsonConvert.DeserializeObject<List<ChallengeItem>>(File.ReadAllText(path)) ?? new List<ChallengeItem>();
        }

        /// <summary>
        /// Writes the accepted challenges to accepted.dat, the file saveChallengesListToCloud uploads.
        /// </summary>
        public void SaveAcceptedChallenges(List<ChallengeItem> challenges)
        {
            File.WriteAllText(AcceptedChallengesPath(), JsonConvert.SerializeObject(challenges));
        }

        string AcceptedChallengesPath()
        {
            string documents = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(documents, AcceptedChallengesFile);
        }
    }

    public static class Constants
    {
        /// <summary>The interstitial ad unit (AdMob's public test unit).</summary>
        public const string InterId = "ca-app-pub-3940256099942544/1033173712";
    }
}
