/*
 * Joins a host configuration to one daemon type version that it makes available.
 */
using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon;

public interface IAppHostConfigDaemonType : IKeyedEntity
{
    long? IsnAppHostConfig { get; set; }
    long IsnDaemonTypeVersion { get; set; }
    IAppHostConfig AppHostConfig { get; set; }
    IDaemonTypeVersion DaemonTypeVersion { get; set; }
}
