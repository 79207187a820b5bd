/*
 * Holds a daemon's current state and the time its processing iteration took.
 */
using System;

using Briraria.Platform.Daemon.Enums;

namespace Briraria.Platform.Daemon.Types
{
    public class DaemonMetric
    {
        public DaemonState State { get; set; }
        public TimeSpan IterationProcessTime { get; set; }
    }
}
