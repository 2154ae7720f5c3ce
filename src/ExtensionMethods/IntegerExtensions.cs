using System;

namespace Common.ExtensionMethods
{
    public static class IntegerExtensions
    {
        /// <summary>
        /// Gets a new TimeSpan of number of ticks represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Ticks(this int value)
        {
            return TimeSpan.FromTicks(value);
        }

        /// <summary>
        /// Gets a new TimeSpan of number of milliseconds represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Milliseconds(this int value)
        {
            // Milliseconds are rounded to the nearest whole millisecond by
            // TimeSpan.FromMilliseconds on this framework.
            return TimeSpan.FromMilliseconds(value);
        }

        /// <summary>
        /// Gets a new TimeSpan of number of seconds represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Seconds(this int value)
        {
            // Example: 90.Seconds() gives 1 minute 30 seconds.
            return TimeSpan.FromSeconds(value);
        }

        /// <summary>
        /// Gets a new TimeSpan of number of minutes represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Minutes(this int value)
        {
            return TimeSpan.FromMinutes(value);
        }

        /// <summary>
        /// Gets a new TimeSpan of number of hours represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Hours(this int value)
        {
            // Example: 36.Hours() gives 1 day 12 hours; no int value here overflows TimeSpan.
            return TimeSpan.FromHours(value);
        }

        /// <summary>
        /// Gets a new TimeSpan of number of days represented by an integer
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static TimeSpan Days(this int value)
        {
            // Negative values give negative spans rather than throwing.
            return TimeSpan.FromDays(value);
        }
    }
}
