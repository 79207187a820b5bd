/*
 * Base exception for missing configuration, with a StopDaemon flag. The one-argument constructor
 * leaves it false and the two-argument one sets it.
 */
using System;

namespace Briraria.Platform.Daemon.Exceptions
{
    public class NoConfigException : Exception
    {
        public bool StopDaemon { get; set; }

        public NoConfigException(string message) : base(message)
        {
            StopDaemon = false;
        }

        public NoConfigException(string message, bool stopDaemon) : base(message)
        {
            StopDaemon = stopDaemon;
        }
    }
}
