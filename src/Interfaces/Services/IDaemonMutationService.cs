using System.Threading.Tasks;

using Briraria.Platform.Storage.Middleware;

using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис обработчик <see cref="IDaemonContext"/> для удаления последовательностей
    /// </summary>
    public interface IDaemonMutationService
    {
        /// <summary>
        /// Удаление
        /// </summary>
        /// <param name="context"></param>
        /// <param name="appHostInstance"></param>
        /// <returns></returns>
        Task DeleteAppHostAssignedInstancesAsync(IMiddlewareContext context, IAppHostInstance appHostInstance);

        /// <summary>
        /// Устанавливает дату назначения хоста
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entityEntry"></param>
        Task AppHostAssignedInstanceLogicAsync(IMiddlewareContext context, EntityEntry entityEntry);

        /// <summary>
        /// Устанавливает поле владельца
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entityEntry"></param>
        Task AppHostVirtualLogicAsync(IMiddlewareContext context, EntityEntry entityEntry);

        /// <summary>
        /// Удаление
        /// </summary>
        /// <param name="context"></param>
        /// <param name="appHostVirtual"></param>
        /// <returns></returns>
        Task DeleteDaemonInstancesAsync(IMiddlewareContext context, IAppHostVirtual appHostVirtual);

        /// <summary>
        /// Идемпотетная настройка экземпляра демона при создани/обновлении
        /// </summary>
        /// <param name="context"></param>
        /// <param name="entityEntry"></param>
        Task DaemonInstanceLogicAsync(IMiddlewareContext context, EntityEntry entityEntry);

        /// <summary>
        /// Удаление конфигурации демона
        /// </summary>
        /// <param name="context"></param>
        /// <param name="daemonInstance"></param>
        /// <returns></returns>
        Task DeleteDaemonInstanceConfigurationAsync(IMiddlewareContext context, IDaemonInstance daemonInstance);
    }
}
