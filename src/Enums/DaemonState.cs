namespace Briraria.Platform.Daemon.Enums
{
    /// <summary>
    /// Возможные состояния демона
    /// </summary>
    public enum DaemonState
    {
        /// <summary>
        /// Создан
        /// </summary>
        Created,

        /// <summary>
        /// Проинициализирован
        /// </summary>
        Initialized,

        /// <summary>
        /// Работает
        /// </summary>
        Running,

        /// <summary>
        /// Ожидает запуска (по расписанию)
        /// </summary>
        Waiting,

        /// <summary>
        /// Остановлен
        /// </summary>
        Stopped,

        /// <summary>
        /// Произошла ошибка, см. ErrorMessage
        /// </summary>
        Error,

        /// <summary>
        /// Завершен успешно, см. SuccessExit
        /// </summary>
        Finished
    }
}
