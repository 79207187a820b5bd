/*
 * Missing daemon configuration exception. Both constructors set StopDaemon to true, and the
 * parameterless one uses the resource null-params text.
 */
using Briraria.Platform.Daemon.Properties;

namespace Briraria.Platform.Daemon.Exceptions
{
    public class NoDaemonConfigException : NoConfigException
    {
        public NoDaemonConfigException() : base(Resources.DaemonNullParams, true) { }
        public NoDaemonConfigException(string message) : base(message, true) { }
    }
}
