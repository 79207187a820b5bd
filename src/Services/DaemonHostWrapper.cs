/*
 * Adapts an IDaemonHost to the platform Daemon base class so the hosting lifecycle drives it.
 * ExecuteAsync publishes the service provider, gives the host a new services collection and
 * initializes it; StopAsync hands shutdown to the host.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Host.Module.Daemons;
using Briraria.Platform.Logging;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Daemon.Services
{
    public class DaemonHostWrapper : Briraria.Platform.Host.Module.Daemons.Daemon
    {
        private Interfaces.IDaemonHost _daemonHost;
        private IServiceProvider _services;
        /// <summary>
        /// logger
        /// </summary>
        private readonly Microsoft.Extensions.Logging.ILogger<DaemonHostWrapper> _logger;

        public DaemonHostWrapper(IServiceProvider services, Interfaces.IDaemonHost daemonHost, ILogger<DaemonHostWrapper> logger, IStringLocalizerFactory localizerFactory, DaemonHostOptions options, ILogContext logContext) : base(logger, localizerFactory, options, logContext)
        {
            _services = services;
            _daemonHost = daemonHost;
            _logger = logger;
        }

        protected override Task ExecuteAsync(CancellationToken cancellationToken)
        {
            // Set before Init runs, so the provider is reachable through the static
            // DaemonServiceProvider by then.
            DaemonServiceProvider.ServiceProvider = _services;
            _daemonHost.ServicesCollection = new DaemonServicesCollection();
            // Init runs synchronously, and ExecuteAsync returns a completed task only after it
            // returns.
            _daemonHost.Init(cancellationToken);
            return Task.CompletedTask;
        }

        public async override Task StopAsync(CancellationToken cancellationToken)
        {
            // The base StopAsync is not called; stopping is left to the host.
            await _daemonHost.StopHost();
        }
    }
}
