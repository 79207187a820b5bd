namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Состояния <see cref="Host.DaemonHost"/>
    /// </summary>
    public enum DaemonHostState
    {
        /// <summary>
        /// Хост запущен
        /// </summary>
        Running = 0,

        /// <summary>
        /// Хост выполняет операцию остановки
        /// </summary>
        Stopped = 1,

        /// <summary>
        /// Хост не выполняет проверку конфигурации
        /// </summary>
        NotInitialized = 2
    }
}
