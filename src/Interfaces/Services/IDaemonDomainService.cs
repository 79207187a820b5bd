using System.Threading.Tasks;

using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис домена демонов
    /// </summary>
    public interface IDaemonDomainService
    {
        /// <summary>
        /// Идентификатор текущего пользователя, null если не задан
        /// </summary>
        Task<long?> GetUserIdAsync();

        /// <summary>
        /// Настройки домена демонов
        /// </summary>
        Task<DaemonDomainOptions> GetOptionsAsync();
    }
}
