using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Interfaces
{
    /// <summary>
    /// Виртуальный хост
    /// </summary>
    public interface IVirtualHost
    {
        /// <summary>
        /// идентификатор Виртуального хоста
        /// </summary>
        long Id { get; set; }

        /// <summary>
        /// Имя хоста
        /// </summary>
        string Name { get; set; }

        /// <summary>
        /// Коллектция инстансов запушенных демонов
        /// </summary>
        ConcurrentDictionary<string, DaemonInstanceInfo> Instances { get; }

        /// <summary>
        /// Настройки демонных сервисов
        /// </summary>
        IEnumerable<VirtualInstance> Virtuals { get; set; }

        /// <summary>
        /// Домен, к которому относится хост
        /// </summary>
        IDaemonHost DaemonsDomain { get; set; }

        /// <summary>
        /// Cancelled when this virtual host stops; instances use it to end their work.
        /// </summary>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Создать новый экземпляр демона
        /// </summary>
        /// <returns></returns>
        DaemonInstanceInfo CreateDaemonInstance(VirtualInstance vi);

        /// <summary>
        /// Остановка виртуального Хоста
        /// </summary>
        /// <returns></returns>
        Task Stop();

        /// <summary>
        /// Получает настройки кофигурции для демона по его типу на текущем хосте.
        /// Если нужной настроек нет, то берет конфигурацию из VirtualInstance.
        /// </summary>
        /// <param name="type">Тип демона</param>
        /// <returns><see cref="string"/> Акутальная конфигурация демона</returns>
        string GetSetupConfig(System.Type type);

        /// <summary>
        /// Returns only the user-defined configuration, without falling back to VirtualInstance.
        /// </summary>
        string GetUserSetupConfig(System.Type type);

        /// <summary>
        /// Запуск экземпляра демона
        /// </summary>
        /// <param name="di"></param>
        Task StartInstance(DaemonInstanceInfo di, DaemonDomainOptions options);

        /// <summary>
        /// Остановка экземпляра демона
        /// </summary>
        /// <param name="instanceGUID"></param>
        Task StopInstance(string instanceGUID);

        /// <summary>
        /// Returns the id of the current user, used for ownership.
        /// </summary>
        Task<long> GetCurrentUserId();

    }
}
