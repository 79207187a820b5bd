/*
 * Turns a delay given in seconds, minutes, hours and days into a date after a start time, or after
 * local now when no start time is given.
 */
using System;

namespace Briraria.Platform.Daemon.Types
{
    public class DelayProperties
    {
        public int Seconds { get; set; } = 0;
        public int Minutes { get; set; } = 0;
        public int Hours { get; set; } = 0;
        public int Days { get; set; } = 0;

        public DateTime GetNextDate(DateTime? fromDate = null)
        {
            var dt = fromDate ?? DateTime.Now;
            // For example, with Minutes 30 and Hours 1, a start of 10:00 gives 11:30.
            dt = dt.AddSeconds(this.Seconds);
            dt = dt.AddMinutes(this.Minutes);
            dt = dt.AddHours(this.Hours);
            return dt.AddDays(this.Days);
        }

        [Obsolete("Не используется")]
        public TimeSpan GetDelay(DateTime? fromDate = null)
        {
            var dt = fromDate ?? DateTime.Now;
            // Passing dt keeps both ends of the subtraction on the same start time.
            var delayDate = GetNextDate(dt);
            return delayDate - dt;
        }
    }
}
