/*
 * Holds a daemon type's instance count and the metrics of its daemons.
 */
using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Types
{
    public class DaemonTypeMetric
    {
        public int DaemonCount { get; set; }
        public IEnumerable<object> DaemonMetrics { get; set; }
    }
}
