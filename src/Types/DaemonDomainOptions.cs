/*
 * Init-only domain options; by default parallel daemons are allowed and the instance cap is
 * unlimited.
 */
namespace Briraria.Platform.Daemon.Types;

public class DaemonDomainOptions
{
    public bool ParallelDaemonsAvailable { get; init; } = true;
    public int MaxAppHostAssignedInstanceCount { get; init; } = int.MaxValue;
}
