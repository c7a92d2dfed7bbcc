using System;

namespace GarvaNia.Util.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Seconds elapsed since the given local time, e.g. a moment 90 seconds ago gives 90.
        /// </summary>
        public static double TimeDiff(this DateTime dateTime) => (DateTime.Now - dateTime).TotalSeconds;

        public static double TimeDiffInSeconds(this DateTime dateTime) => dateTime.TimeDiff();
    }
}
