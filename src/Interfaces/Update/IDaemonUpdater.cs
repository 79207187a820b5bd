using System;

namespace Briraria.Platform.Daemon.Interfaces.Update
{
    /// <summary>
    /// Интерфейс обработчика типа демона для обновления конфигурации
    /// </summary>
    public interface IDaemonUpdater
    {
        /// <summary>
        /// Обновить конфигурацию демона
        /// </summary>
        void Update();

        /// <summary>
        /// init-only, so the daemon type is fixed when the updater is constructed.
        /// </summary>
        Type DaemonType { get; init; }
    }

}
