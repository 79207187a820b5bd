/*
 * Carries one error message together with the virtual host, host, user, daemon, group and instance
 * it came from, plus an optional error date.
 */
using System;

namespace Briraria.Platform.Daemon.Types
{
    public class ErrorsContainerModel
    {
        public string Message { get; set; }
        public long VirtHostId { get; set; }
        public string VirtHostName { get; set; }
        public string HostName { get; set; }
        public long UserId { get; set; }
        public string DaemonName { get; set; }
        public string DaemonGroup { get; set; }
        public string InstanceName { get; set; }
        public DateTime? ErrorDate { get; set; }
    }
}
