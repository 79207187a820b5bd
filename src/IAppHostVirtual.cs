/*
 * Names a virtual host owned by a user id and lists the daemon instances deployed to it and the
 * host instances assigned to it.
 */
using System.Collections.Generic;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    public interface IAppHostVirtual : IKeyedEntity
    {
        long? IsnAppHostVirtual { get; set; }
        string DisplayName { get; set; }
        long UserId { get; set; }
        IEnumerable<IDaemonInstance> DaemonInstances { get; set; }
        IEnumerable<IAppHostAssignedInstance> AppHostAssignedInstances { get; set; }
    }
}
