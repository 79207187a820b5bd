namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Запись с настройками расписания демона
    /// </summary>
    public class DaemonInstanceSheduleInfo
    {
        /// <summary>
        /// Identifies the daemon type and instance that the Schedule string belongs to.
        /// </summary>
        public long IsnDaemonType { get; set; }
        public long IsnDaemonInstance { get; set; }
        public string Schedule { get; set; }
        public bool CommonSetting { get; set; }
    }
}
