namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Конфигурация задания
    /// </summary>
    public class DaemonJobParams
    {
        /// <summary>
        /// Идентификатор задания, getJobId()
        /// </summary>
        public int JobId { get; set; }
        /// <summary>
        /// Параметры задания
        /// </summary>
        public object Params { get; set; }
    }
}
