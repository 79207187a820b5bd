/*
 * Runs the process-wide daemon host. Init stores the token, host name and a new run id, then
 * starts RunAsync in the background without awaiting it. RunAsync waits for application start,
 * then registers groups, types, versions, the host instance and its config through the services.
 * Next it builds one VirtualHost per assignment and loops about once a second, pulsing when due
 * and starting due instances. Types, gathered from every TypeCollection service, drive
 * registration, instance creation and child launches. ServicesCollection is read during loading
 * but never set here, so it must be assigned before RunAsync gets that far.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Containers;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Services;
using Briraria.Platform.Daemon.Types;

using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Daemon.Host
{
    /// <summary>
    /// Хост демонов процесса: регистрирует себя и типы демонов в БД, строит виртуальные хосты,
    /// держит пульс и запускает демонов, которым пришло время
    /// </summary>
    public class DaemonHost : IDaemonHost
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly ILogger _logger;
        private readonly IHostApplicationLifetime _lifetime;

        /// <summary>
        /// Зарегистрированные в БД типы демонов по имени класса
        /// </summary>
        private readonly Dictionary<string, IDaemonType> _daemonTypes = new();

        public DaemonHost(IServiceProvider serviceProvider, ILoggerFactory loggerFactory, IHostApplicationLifetime lifetime)
        {
            ServiceProvider = serviceProvider;
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger<DaemonHost>();
            _lifetime = lifetime;
            // Flattened once at construction from every registered TypeCollection; ToList fixes
            // the list so later passes see the same entries.
            Types = serviceProvider.GetServices<TypeCollection>().SelectMany(c => c.Collection).ToList();
        }

        public CancellationToken CancellationToken { get; private set; }
        public ConcurrentDictionary<long, IVirtualHost> VirtualHosts { get; } = new();
        public IEnumerable<TypeInfo> Types { get; set; }
        public IServiceProvider ServiceProvider { get; }
        public DaemonServicesCollection ServicesCollection { get; set; }
        /// <summary>
        /// Starts as NotInitialized. RunAsync sets Running and StopHost sets Stopped, and the run
        /// loop exits as soon as the state is no longer Running.
        /// </summary>
        public DaemonHostConfig Config { get; } = new() { State = DaemonHostState.NotInitialized };
        public IAppHostInstance HostInstance { get; private set; }
        public IAppHostConfig HostConfig { get; private set; }
        public BaseErrorContainer DaemonErrorContainer { get; } = new();
        public BaseErrorContainer DomainErrorContainer { get; } = new();

        /// <summary>
        /// Resolved from the root provider on each access, not from a scope.
        /// </summary>
        private IAppHostService AppHostService => ServiceProvider.GetRequiredService<IAppHostService>();

        public void Init(CancellationToken cancellationToken = default)
        {
            // Stored so RunChildDaemon and each VirtualHost's linked token source react to the
            // same cancellation.
            CancellationToken = cancellationToken;
            Config.HostName = Environment.MachineName;
            Config.RunID = Guid.NewGuid();
            // Fire and forget: Init returns before registration, and RunAsync catches and logs its
            // own errors.
            _ = Task.Run(() => RunAsync(cancellationToken));
        }

        public ILogger GetLogger(Type type) => _loggerFactory.CreateLogger(type);

        public async Task<bool> WaitForAppStartup()
        {
            // If stopping has already begun, ApplicationStarted might never fire, so the wait is
            // skipped.
            if (_lifetime.ApplicationStopping.IsCancellationRequested)
            {
                return false;
            }
            // Whichever callback fires first sets the result and later TrySetResult calls are
            // ignored; continuations run asynchronously, not inline in the lifetime callback.
            // Registering on an already cancelled token runs its callback at once, so an app that
            // has already started returns true.
            var started = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var onStarted = _lifetime.ApplicationStarted.Register(() => started.TrySetResult(true));
            using var onStopping = _lifetime.ApplicationStopping.Register(() => started.TrySetResult(false));
            return await started.Task;
        }

        private async Task RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                // On false the host registers nothing and the loop never starts.
                if (!await WaitForAppStartup())
                {
                    return;
                }
                await RegisterHostAsync();
                await LoadVirtualHostsAsync();
                // Running is set only after registration and loading both succeed; if either
                // throws, the outer catch logs the error and no loop runs.
                Config.State = DaemonHostState.Running;

                // MinValue forces a pulse on the first pass.
                var nextPulse = DateTime.MinValue;
                while (!cancellationToken.IsCancellationRequested && Config.State == DaemonHostState.Running)
                {
                    try
                    {
                        if (DateTime.UtcNow >= nextPulse)
                        {
                            await PulseHostWorking();
                            foreach (var virtualHost in VirtualHosts.Values.OfType<VirtualHost>())
                            {
                                await virtualHost.PulseBindingsAsync();
                            }
                            var pulseCfg = await InScopeAsync(sp => sp.GetRequiredService<IAppSettingsService>().GetAsync<Settings.Daemon.PulseCfg>());
                            // The next pulse comes after a fifth of the configured delay, at least
                            // one second. For example, a missing setting gives 300 / 5 = 60 s, and
                            // a Delay of 3 gives 0.6, raised to 1 s.
                            nextPulse = DateTime.UtcNow.AddSeconds(Math.Max(1, (pulseCfg?.Delay ?? 300) / 5.0));
                        }
                        // Runs on every pass, about once a second, whether or not a pulse was due.
                        await StartDueInstancesAsync();
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed pass is logged and the loop goes on; cancellation is excluded
                        // by the filter so it can end the loop.
                        _logger.LogError(ex, "Ошибка цикла хоста демонов");
                    }
                    // With the token cancelled this throws OperationCanceledException, which the
                    // outer catch swallows to end the run quietly.
                    await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Ошибка запуска хоста демонов");
            }
        }

        /// <summary>
        /// Регистрирует хост-инстанс, его конфигурацию и типы демонов загруженных модулей
        /// </summary>
        private async Task RegisterHostAsync()
        {
            var configuration = ServiceProvider.GetRequiredService<IConfiguration>();
            // Only the first listening address is used, and it is null when the server feature is
            // missing.
            var address = ServiceProvider.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
            var uri = address == null ? null : new Uri(address.Replace("*", "localhost").Replace("+", "localhost"));
            var port = uri?.Port ?? 80;

            var daemonService = ServiceProvider.GetRequiredService<IDaemonService>();
            var versions = new List<IDaemonTypeVersion>();
            foreach (var typeInfo in Types)
            {
                // Get-or-create at every level, so a restart reuses the stored group, type and
                // version records.
                var group = await daemonService.GetOrCreateDaemonGroupAsync(typeInfo.Group);
                var daemonType = await daemonService.GetOrCreateDaemonTypeAsync(group, typeInfo);
                // Keyed by full class name for BuildVirtualHostAsync; a second type with the same
                // full name would overwrite the first.
                _daemonTypes[typeInfo.Type.FullName] = daemonType;
                versions.Add(await daemonService.GetOrCreateDaemonTypeVersionAsync(daemonType, typeInfo));
            }

            // The "DaemonHost:InstanceName" setting wins; otherwise the name is the app domain's
            // friendly name plus the port, such as "<friendly name>:5000".
            var instanceName = configuration["DaemonHost:InstanceName"] ?? $"{AppDomain.CurrentDomain.FriendlyName}:{port}";
            HostInstance = await AppHostService.CreateInstanceOfAppHostInstance(Environment.MachineName, instanceName);
            // An existing config for this instance and port is reused; a new one, holding the type
            // versions, is created only when none is found.
            HostConfig = await AppHostService.GetAppHostConfigAsync(HostInstance, port)
                ?? await AppHostService.CreateAppHostConfigAsync(HostInstance, port, uri?.Scheme ?? "http", versions);
        }

        /// <summary>
        /// Строит виртуальные хосты, назначенные хост-инстансу; без назначений — системный "@System"
        /// </summary>
        private async Task LoadVirtualHostsAsync()
        {
            // Needs HostInstance from RegisterHostAsync, and .Value throws if its key is null.
            var hostIsn = HostInstance.IsnAppHostInstance.Value;
            var assigned = await AppHostService.GetAppHostAssignedInstanceAsync(hostIsn);
            if (!assigned.Any())
            {
                var name = DaemonMutationService.SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME;
                // When creation returns null, the virtual host with that display name and the
                // highest key is used instead; First throws if none exists.
                var system = await AppHostService.CreateSystemAppHostVirtualAsync(name)
                    ?? (await AppHostService.GetListAppHostsAsync()).Where(v => v.DisplayName == name).OrderByDescending(v => v.IsnAppHostVirtual).First();
                var options = await ServicesCollection.DomainService.GetOptionsAsync();
                await AppHostService.CreateAppHostAssignedInstanceWithOptionsCheckAsync(hostIsn, system.IsnAppHostVirtual.Value, options);
                // Read again so the loop below sees the assignment just created.
                assigned = await AppHostService.GetAppHostAssignedInstanceAsync(hostIsn);
            }

            foreach (var appHostAssigned in assigned)
            {
                await BuildVirtualHostAsync(appHostAssigned.AppHostVirtual);
            }
        }

        /// <summary>
        /// Создает виртуальный хост по записи БД, его экземпляры демонов, и запускает самозапускаемые
        /// </summary>
        private async Task BuildVirtualHostAsync(IAppHostVirtual appHostVirtual)
        {
            var virtualHost = new VirtualHost(this, appHostVirtual);
            var daemonService = ServiceProvider.GetRequiredService<IDaemonService>();
            // Made into a list so missing default instances can be appended.
            var instances = (await daemonService.GetAllDaemonInstanceAsync(virtualHost.Id)).ToList();

            // Each non-Child type with no stored instance on this virtual host gets a "Default"
            // instance; Child types are created on demand by RunChildDaemon.
            foreach (var typeInfo in Types.Where(t => t.Kind != DaemonKindType.Child && instances.All(i => i.DaemonType.ClassName != t.Type.FullName)))
            {
                // Always present, because RegisterHostAsync filled the map from the same Types.
                var daemonType = _daemonTypes[typeInfo.Type.FullName];
                var instance = await daemonService.CreateDaemonInstanceAsync(daemonType, virtualHost.Id, "Default");
                // Set on the returned record so the ClassName filters below can read it.
                instance.DaemonType = daemonType;
                instances.Add(instance);
            }

            // Instances whose class is not loaded in this process are dropped. The name falls back
            // to the type's name, and the stored DaemonInstanceId becomes the config profile.
            virtualHost.Virtuals = instances
                .Where(i => Types.Any(t => t.Type.FullName == i.DaemonType.ClassName))
                .Select(i =>
                {
                    var info = Types.First(t => t.Type.FullName == i.DaemonType.ClassName);
                    return new VirtualInstance
                    {
                        IsnDaemonInstance = i.IsnDaemonInstance.Value,
                        Name = i.DisplayName ?? info.Name,
                        Info = info,
                        ConfigProfile = i.DaemonInstanceId,
                        Allowed = i.Allowed
                    };
                })
                .ToList();
            // Added before any start, replacing an entry with the same Id, so the run loop and
            // metrics can see it.
            VirtualHosts[virtualHost.Id] = virtualHost;

            var options = await ServicesCollection.DomainService.GetOptionsAsync();
            foreach (var vi in virtualHost.Virtuals)
            {
                // Every instance gets a live object and is initialized, Manual and Child ones
                // included; only the other kinds are started here.
                var di = virtualHost.CreateDaemonInstance(vi);
                await di.Instance.InitializeInstanceAsync(di);
                if (vi.Info.Kind != DaemonKindType.Manual && vi.Info.Kind != DaemonKindType.Child)
                {
                    await virtualHost.StartInstance(di, options);
                }
            }
        }

        /// <summary>
        /// Запускает самозапускаемых демонов, которые завершились или вернулись в исходное состояние,
        /// и демонов по расписанию, которым пришло время
        /// </summary>
        private async Task StartDueInstancesAsync()
        {
            var options = await ServicesCollection.DomainService.GetOptionsAsync();
            foreach (var virtualHost in VirtualHosts.Values)
            {
                foreach (var di in virtualHost.Instances.Values)
                {
                    var kind = di.VirtualInstance.Info.Kind;
                    // Manual and Child kinds are never started here. Other kinds start only from
                    // Finished or Initialized, so an instance in Stopped, Error or any other state
                    // is left alone.
                    if (kind == DaemonKindType.Manual || kind == DaemonKindType.Child
                        || di.DaemonState != DaemonState.Finished && di.DaemonState != DaemonState.Initialized)
                    {
                        continue;
                    }
                    // StartInstance still applies its Allowed, binding and schedule checks.
                    await virtualHost.StartInstance(di, options);
                }
            }
        }

        public async Task CreateVirtualHost(string name)
        {
            // Creates a new virtual host record and assigns it to this host instance, then builds
            // and starts it the same way as the loaded ones.
            var appHostVirtual = await AppHostService.CreateAppHostVirtualAsync(name);
            await AppHostService.CreateAppHostAssignedInstanceAsync(HostInstance.IsnAppHostInstance.Value, appHostVirtual.IsnAppHostVirtual.Value);
            await BuildVirtualHostAsync(appHostVirtual);
        }

        public async Task ReloadAllHosts()
        {
            foreach (var virtualHost in VirtualHosts.Values)
            {
                // Each Stop cancels that host's token and releases its bindings before the map is
                // cleared.
                await virtualHost.Stop();
            }
            VirtualHosts.Clear();
            // The rebuilt hosts get fresh token sources linked to the host token.
            await LoadVirtualHostsAsync();
        }

        public async Task StopHost()
        {
            // A second call does nothing.
            if (Config.State == DaemonHostState.Stopped)
            {
                return;
            }
            // Bindings are removed and the shutdown pulse is sent only if the host had reached
            // Running, since HostInstance and HostConfig are set only on that path.
            var wasRunning = Config.State == DaemonHostState.Running;
            // Set before stopping the virtual hosts so the run loop ends at its next check.
            Config.State = DaemonHostState.Stopped;
            foreach (var virtualHost in VirtualHosts.Values)
            {
                await virtualHost.Stop();
            }
            if (wasRunning)
            {
                await ServicesCollection.BindingService.RemoveAllHostBindings(HostInstance.IsnAppHostInstance.Value);
                await PulseHostShutdown();
            }
        }

        public async Task<IAppHostPulse> PulseHostWorking()
        {
            // RunID, created in Init, links every pulse of this process run, the shutdown pulse
            // included.
            return await AppHostService.HostPulseAsync(HostConfig.IsnAppHostConfig.Value, Config.RunID.ToString(), StatusType.Active, "Хост работает");
        }

        public async Task<IAppHostPulse> PulseHostShutdown()
        {
            return await AppHostService.HostPulseAsync(HostConfig.IsnAppHostConfig.Value, Config.RunID.ToString(), StatusType.Inactive, "Хост остановлен");
        }

        public DaemonHostMetric GetDaemonHostMetric()
        {
            // Counts across all virtual hosts. Running and Waiting count as running, Stopped and
            // Error as suspended, and other states fall in neither count.
            var instances = VirtualHosts.Values.SelectMany(v => v.Instances.Values).ToList();
            return new DaemonHostMetric
            {
                Active = Config.State == DaemonHostState.Running,
                VirtualHostCount = VirtualHosts.Count,
                RunningDaemonsCount = instances.Count(i => i.DaemonState == DaemonState.Running || i.DaemonState == DaemonState.Waiting),
                SuspendedDaemonsCount = instances.Count(i => i.DaemonState == DaemonState.Stopped || i.DaemonState == DaemonState.Error)
            };
        }

        public DaemonTypeMetric GetDaemonTypeMetric(string typeName)
        {
            // Matched by full class name, so the same type on several virtual hosts is counted
            // together.
            var instances = VirtualHosts.Values.SelectMany(v => v.Instances.Values)
                .Where(i => i.VirtualInstance.Info.Type.FullName == typeName)
                .ToList();
            return new DaemonTypeMetric
            {
                DaemonCount = instances.Count,
                DaemonMetrics = instances.Select(i => (object)i.Instance.GetMetric()).ToList()
            };
        }

        public async Task<bool> IsDbClosed()
        {
            try
            {
                // A scope is used so the context is disposed after the check; any exception counts
                // as a closed database.
                return !await InScopeAsync(sp => sp.GetRequiredService<IDaemonContext>().Database.CanConnectAsync());
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// The child reuses the parent's instance key and config profile and is always Allowed. It
        /// is added to the parent's virtual host, where the run loop skips it because of its Child
        /// kind.
        /// </summary>
        public async Task<T> RunChildDaemon<T>(DaemonInstanceInfo parent, Action<T> fillConfig = null, string displayName = "") where T : BaseDaemon
        {
            // First throws if T is not among the registered Types.
            var info = Types.First(t => t.Type == typeof(T));
            var child = parent.VirtHost.CreateDaemonInstance(new VirtualInstance
            {
                IsnDaemonInstance = parent.VirtualInstance.IsnDaemonInstance,
                Name = string.IsNullOrEmpty(displayName) ? info.Name : displayName,
                Info = info,
                ConfigProfile = parent.VirtualInstance.ConfigProfile,
                Allowed = AllowedType.Allowed
            });
            child.Parent = parent;

            var daemon = (T)child.Instance;
            // The config callback runs before initialization, so its values are visible while the
            // child initializes.
            fillConfig?.Invoke(daemon);
            await daemon.InitializeInstanceAsync(child);
            await daemon.StartDaemonAsync(CancellationToken);
            // Polls every 100 ms while the child has a launch date and stays Initialized, Running
            // or Waiting. If no launch date is set after the start, it returns at once; it also
            // returns on host cancellation.
            while (child.LastLaunchDate != null && !CancellationToken.IsCancellationRequested
                && (child.DaemonState == DaemonState.Initialized || child.DaemonState == DaemonState.Running || child.DaemonState == DaemonState.Waiting))
            {
                await Task.Delay(100);
            }
            return daemon;
        }

        private async Task<T> InScopeAsync<T>(Func<IServiceProvider, Task<T>> action)
        {
            // One scope per call, disposed after the awaited action finishes.
            using var scope = ServiceProvider.CreateScope();
            return await action(scope.ServiceProvider);
        }
    }
}
