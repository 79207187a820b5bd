/*
 * Stores a host instance's binding port and binding type, its creation time, the daemon type
 * versions it offers and its pulse record.
 */
using System;
using System.Collections.Generic;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    public interface IAppHostConfig : IKeyedEntity
    {
        long? IsnAppHostConfig { get; set; }
        long IsnAppHostInstance { get; set; }
        long BindingPort { get; set; }
        string BindingType { get; set; }
        DateTime CreatedAt { get; set; }
        IEnumerable<IAppHostConfigDaemonType> AppHostConfigDaemonTypes { get; set;}

        IAppHostInstance AppHostInstance { get; set; }
        IAppHostPulse AppHostPulse { get; set; }
    }
}
