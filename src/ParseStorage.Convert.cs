using System;

namespace RunToRace.Droid
{
    /// <summary>
    /// Turns the values the database gives back (Java.Lang.Long, Double, String) into C# values.
    /// </summary>
    public partial class ParseStorage
    {
        /// <summary>
        /// A whole number comes back as a Long even when it was saved as a double.
        /// </summary>
        private double convertObjToDouble(Object passed)
        {
            return System.Convert.ToDouble(passed, System.Globalization.CultureInfo.InvariantCulture);
        }

        private static string convertObjToString(Object passed)
        {
            return passed?.ToString();
        }

        /// <summary>
        /// Milliseconds since 1970, as saveRace and ShareChallenge store them: the stored time's
        /// wall clock comes back unchanged.
        /// </summary>
        private static DateTime convertObjToDateTime(Object passed)
        {
            long millis = System.Convert.ToInt64(passed);
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local).AddMilliseconds(millis);
        }

        public partial class ReadSingleChallenge
        {
            private string convertObjToString(Object passed)
            {
                return ParseStorage.convertObjToString(passed);
            }

            private DateTime convertObjToDateTime(Object passed)
            {
                return ParseStorage.convertObjToDateTime(passed);
            }
        }
    }
}
