/*
 * Records one status signal from a host configuration: its time, its active or inactive status, a
 * message and a run id.
 */
using System;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    public interface IAppHostPulse : IKeyedEntity
    {
        long? IsnAppHostConfig { get; set; }

        DateTime Pulse { get; set; }
        StatusType Status { get; set; }
        string Message { get; set; }
        string RunId { get; set; }

        IAppHostConfig AppHostConfig { get; set; }
    }
}
