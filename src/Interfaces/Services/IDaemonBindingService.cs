using System.Collections.Generic;
using System.Threading.Tasks;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис по управлению запуском демонов
    /// </summary>
    public interface IDaemonBindingService
    {
        /// <summary>
        /// Определить, необходимо ли запустить сервис на хосте
        /// </summary>
        /// <param name="isnDaemonInstance">ИСН экземпляра сервиса</param>
        /// <param name="isnHostInstance">ИСН хост-экземпляра</param>
        /// <returns></returns>
        Task<bool> DaemonNeedsLaunch(long isnDaemonInstance, long isnHostInstance);

        /// <summary>
        /// Определить, загружен ли хост-экземпляр
        /// </summary>
        /// <param name="isnHostInstance">ИСН хост-экземпляра</param>
        /// <param name="isnHostVirtual">ИСН виртуального хоста</param>
        /// <returns></returns>
        Task<bool> HostInstanceIsUnloaded(long isnHostInstance, long isnHostVirtual);

        /// <summary>
        /// Синхронизация состояния привязки экземпляра демона к хосту
        /// </summary>
        /// <param name="isnDaemonInstance">ИСН экземпляра демона</param>
        /// <param name="isnHostInstance">ИСН хост-инстанса</param>
        /// <param name="GUID">GUID экземпляра демона</param>
        /// <returns></returns>
        Task PulseDaemonBinding(long isnDaemonInstance, long isnHostInstance, string GUID);

        /// <summary>
        /// Удалить привязку демона к хосту
        /// </summary>
        /// <param name="isnDaemonInstance">ИСН экземпляра демона</param>
        /// <param name="isnHostInstance">ИСН хоста</param>
        /// <returns></returns>
        Task RemoveDaemonBinding(long isnDaemonInstance, long isnHostInstance);

        /// <summary>
        /// Удалить все привязки демонов к хосту
        /// </summary>
        /// <param name="isnHostInstance">ИСН хоста</param>
        /// <returns></returns>
        Task RemoveAllHostBindings(long isnHostInstance);

        /// <summary>
        /// Получить все привязки в хосте
        /// </summary>
        /// <param name="isnHostInstance">ИСН хоста</param>
        /// <returns></returns>
        Task<IEnumerable<IDaemonInstanceBind>> GetAllHostBinds(long isnHostInstance);
    }
}
