/*
 * Describes one host instance by computer name and instance name, with its configurations, its
 * virtual host assignments and the daemon instances bound to it.
 */
using System.Collections.Generic;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    public interface IAppHostInstance : IKeyedEntity
    {
        long? IsnAppHostInstance { get; set; }

        string ComputerName { get; set; }
        string InstanceName { get; set; }
        string Note { get; set; }
        IEnumerable<IAppHostConfig> AppHostConfigs { get; set; }
        IEnumerable<IAppHostAssignedInstance> AppHostAssignedInstances { get; set; }
        IEnumerable<IDaemonInstanceBind> DaemonInstanceBinds { get; set; }
    }
}
