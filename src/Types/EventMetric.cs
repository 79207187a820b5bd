/*
 * Adds an event count and an event processing time to the daemon metrics.
 */
using System;

namespace Briraria.Platform.Daemon.Types
{
    public class EventMetric : DaemonMetric
    {
        public int EventCount { get; set; }
        public TimeSpan EventProcessTime { get; set; }
    }
}
