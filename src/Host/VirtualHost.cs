/*
 * Holds the live daemon instances of one virtual host record on this host instance, and decides
 * with the binding service whether each may start. CreateDaemonInstance builds the daemon through
 * the DI container and stores it in Instances under a new GUID. StartInstance adds an instance to
 * _launched once it passes the checks, and PulseBindingsAsync refreshes bindings only for those.
 * Stop cancels the shared token source, which is linked to the host's token, then stops each
 * instance and drops its binding. Config lookups search Virtuals, so they find nothing until the
 * host assigns it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Types;

using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Host
{
    /// <summary>
    /// Виртуальный хост: экземпляры демонов одной записи виртуального хоста на этом хост-инстансе
    /// </summary>
    public class VirtualHost : IVirtualHost
    {
        private readonly CancellationTokenSource _cancellation;
        /// <summary>
        /// Returned as-is by GetCurrentUserId.
        /// </summary>
        private readonly long _userId;

        /// <summary>
        /// Экземпляры, запущенные этим хостом и привязанные к нему
        /// </summary>
        private readonly ConcurrentDictionary<string, DaemonInstanceInfo> _launched = new();

        public VirtualHost(IDaemonHost daemonsDomain, IAppHostVirtual appHostVirtual)
        {
            DaemonsDomain = daemonsDomain;
            Id = appHostVirtual.IsnAppHostVirtual.Value;
            Name = appHostVirtual.DisplayName;
            _userId = appHostVirtual.UserId;
            // Linked so host cancellation reaches this host, while Stop cancels this host alone.
            _cancellation = CancellationTokenSource.CreateLinkedTokenSource(daemonsDomain.CancellationToken);
        }

        public long Id { get; set; }
        public string Name { get; set; }
        public ConcurrentDictionary<string, DaemonInstanceInfo> Instances { get; } = new();
        /// <summary>
        /// Empty until DaemonHost assigns the built list.
        /// </summary>
        public IEnumerable<VirtualInstance> Virtuals { get; set; } = new List<VirtualInstance>();
        public IDaemonHost DaemonsDomain { get; set; }
        public CancellationToken CancellationToken => _cancellation.Token;

        public DaemonInstanceInfo CreateDaemonInstance(VirtualInstance vi)
        {
            var di = new DaemonInstanceInfo
            {
                GUID = Guid.NewGuid().ToString(),
                VirtHost = this,
                VirtualInstance = vi,
                Instance = (IDaemon)ActivatorUtilities.CreateInstance(DaemonsDomain.ServiceProvider, vi.Info.Type),
                DaemonState = DaemonState.Created
            };
            Instances[di.GUID] = di;
            return di;
        }

        /// <summary>
        /// Запускает экземпляр, если он разрешен и по правилам множественного запуска должен работать на этом хосте.
        /// Демон по расписанию запускается, только когда наступило время его запуска, один раз на это время.
        /// </summary>
        public async Task StartInstance(DaemonInstanceInfo di, DaemonDomainOptions options)
        {
            var vi = di.VirtualInstance;
            if (vi.Allowed == AllowedType.Disallowed || CancellationToken.IsCancellationRequested)
            {
                return;
            }

            var binding = DaemonsDomain.ServicesCollection.BindingService;
            var hostIsn = DaemonsDomain.HostInstance.IsnAppHostInstance.Value;
            // Non-Parallel types, and every type when parallel daemons are off, need the binding
            // service's consent. DaemonNeedsLaunch must be true, and an instance not yet launched
            // here also needs HostInstanceIsUnloaded for this virtual host.
            if (vi.Info.MultiInstance != MultiInstanceType.Parallel || !options.ParallelDaemonsAvailable)
            {
                if (!await binding.DaemonNeedsLaunch(vi.IsnDaemonInstance, hostIsn)
                    || !_launched.ContainsKey(di.GUID) && !await binding.HostInstanceIsUnloaded(hostIsn, Id))
                {
                    return;
                }
            }

            // The binding is pulsed and the instance recorded even when a schedule daemon then
            // waits, so its binding is kept between runs.
            await binding.PulseDaemonBinding(vi.IsnDaemonInstance, hostIsn, di.GUID);
            _launched[di.GUID] = di;

            if (vi.Info.Kind == DaemonKindType.Schedule)
            {
                if (di.NextLaunchDate == null)
                {
                    await di.Instance.SetScheduleNextLaunchTimeAsync();
                }
                // It starts only when the launch time is due and not yet run. For example, with
                // the next launch at 10:00, it waits at 09:59 and starts at 10:00 if the last
                // launch was 09:00. Once the last launch reaches 10:00 it is skipped until the
                // next time moves on. A null last launch compares false, which lets it start.
                if (di.NextLaunchDate == null || di.NextLaunchDate > DateTime.Now || di.LastLaunchDate >= di.NextLaunchDate)
                {
                    return;
                }
            }

            await di.Instance.StartDaemonAsync(CancellationToken);
        }

        public async Task StopInstance(string instanceGUID)
        {
            if (!Instances.TryGetValue(instanceGUID, out var di))
            {
                return;
            }
            // Only running or waiting daemons get a stop call.
            if (di.DaemonState == DaemonState.Running || di.DaemonState == DaemonState.Waiting)
            {
                await di.Instance.StopDaemonAsync();
            }
            // The binding is removed only for instances this host launched.
            if (_launched.TryRemove(instanceGUID, out _))
            {
                await DaemonsDomain.ServicesCollection.BindingService.RemoveDaemonBinding(di.VirtualInstance.IsnDaemonInstance, DaemonsDomain.HostInstance.IsnAppHostInstance.Value);
            }
        }

        public async Task Stop()
        {
            _cancellation.Cancel();
            // ConcurrentDictionary.Keys returns a snapshot, so stopping instances cannot disturb
            // this loop.
            foreach (var guid in Instances.Keys)
            {
                await StopInstance(guid);
            }
        }

        /// <summary>
        /// Обновляет привязки экземпляров, запущенных этим хостом
        /// </summary>
        public async Task PulseBindingsAsync()
        {
            foreach (var di in _launched.Values)
            {
                await DaemonsDomain.ServicesCollection.BindingService.PulseDaemonBinding(di.VirtualInstance.IsnDaemonInstance, DaemonsDomain.HostInstance.IsnAppHostInstance.Value, di.GUID);
            }
        }

        public string GetSetupConfig(Type type)
        {
            var configurationType = DefaultConfigurationType(type);
            // Stored user config comes first; otherwise a new default instance of the config type
            // is serialized. The result is null when the type has no config type.
            return GetUserSetupConfig(type)
                ?? (configurationType == null ? null : JsonSerializer.Serialize(Activator.CreateInstance(configurationType), configurationType));
        }

        public string GetUserSetupConfig(Type type)
        {
            var configurationType = DefaultConfigurationType(type);
            if (configurationType == null)
            {
                return null;
            }
            // Waits synchronously on the async call, always for profile "Default".
            object config = DaemonsDomain.ServicesCollection.ConfigurationService.GetDaemonInstanceConfig(configurationType, "Default").GetAwaiter().GetResult();
            return config == null ? null : JsonSerializer.Serialize(config, configurationType);
        }

        /// <summary>
        /// Тип общей конфигурации демона этого типа на хосте
        /// </summary>
        private Type DefaultConfigurationType(Type type)
        {
            // Uses the first virtual instance of that type, and gives null when there is none.
            return Virtuals.FirstOrDefault(v => v.Info.Type == type)?.Info.DefaultConfigurationType;
        }

        public Task<long> GetCurrentUserId()
        {
            return Task.FromResult(_userId);
        }
    }
}
