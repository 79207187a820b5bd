/*
 * Plain data holder for a host's active flag and its virtual host, running and suspended daemon
 * counts.
 */
namespace Briraria.Platform.Daemon.Types
{
    public class DaemonHostMetric
    {
        public bool Active { get; set; }

        public int VirtualHostCount { get; set; }
        
        public int RunningDaemonsCount { get; set; }
        
        public int SuspendedDaemonsCount { get; set; }
    }
}
