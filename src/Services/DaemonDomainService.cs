using System.Security.Claims;
using System.Threading.Tasks;

using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Types;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Сервис домена демонов: текущий пользователь и настройки домена
    /// </summary>
    public class DaemonDomainService : IDaemonDomainService
    {
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public DaemonDomainService(IServiceScopeFactory scopeFactory, IHttpContextAccessor httpContextAccessor)
        {
            _scopeFactory = scopeFactory;
            _httpContextAccessor = httpContextAccessor;
        }

        /// <summary>
        /// Идентификатор пользователя текущего запроса; null вне запроса или без пользователя
        /// </summary>
        public Task<long?> GetUserIdAsync()
        {
            var id = _httpContextAccessor.HttpContext?.User.FindFirstValue(ClaimTypes.NameIdentifier);
            return Task.FromResult(long.TryParse(id, out var userId) ? userId : (long?)null);
        }

        /// <summary>
        /// Сохраненные настройки домена или настройки по умолчанию
        /// </summary>
        public async Task<DaemonDomainOptions> GetOptionsAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var appSettings = scope.ServiceProvider.GetRequiredService<IAppSettingsService>();
            return await appSettings.GetAsync<DaemonDomainOptions>() ?? new DaemonDomainOptions();
        }
    }
}
