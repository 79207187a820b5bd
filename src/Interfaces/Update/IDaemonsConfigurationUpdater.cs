namespace Briraria.Platform.Daemon.Interfaces.Update
{
    /// <summary>
    /// Интерфейс для обновления конфигураций обработчиков демонов
    /// </summary>
    public interface IDaemonsConfigurationUpdater
    {
        /// <summary>
        /// Runs the configuration update across all registered daemon updaters.
        /// </summary>
        void UpdateDaemons();
    }

}
