/*
 * Bundles the domain, binding and configuration services, resolving each from
 * DaemonServiceProvider once at construction, so its ServiceProvider must be set before any
 * instance is created.
 */
using Briraria.Platform.Daemon.Interfaces.Services;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Сервисы, которыми пользуются хост и демоны
    /// </summary>
    public class DaemonServicesCollection
    {
        public IDaemonDomainService DomainService { get; } = DaemonServiceProvider.GetRequiredService<IDaemonDomainService>();
        public IDaemonBindingService BindingService { get; } = DaemonServiceProvider.GetRequiredService<IDaemonBindingService>();
        public IDaemonConfigurationService ConfigurationService { get; } = DaemonServiceProvider.GetRequiredService<IDaemonConfigurationService>();
    }
}
