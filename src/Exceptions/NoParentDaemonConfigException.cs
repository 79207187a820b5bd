/*
 * Exception text is the resource message followed by the parent daemon name in guillemets, and
 * StopDaemon stays false.
 */
using Briraria.Platform.Daemon.Properties;

namespace Briraria.Platform.Daemon.Exceptions
{
    public class NoParentDaemonConfigException : NoConfigException
    {
        public NoParentDaemonConfigException(string parentDaemonName) : base($"{Resources.DaemonParentNullParams} «{parentDaemonName}»") { }
    }
}
