/*
 * Manages the daemon's app-host records in the database: virtual hosts, per-machine host
 * instances, their binding configurations, assignments of instances to virtual hosts, and
 * heartbeat pulses. Each public method opens its own DI scope through InDaemonContextAsync and
 * resolves a fresh IDaemonContext. It reads its results fully inside that scope and returns them
 * after the scope is disposed, so returned entities are no longer tracked. Creation paths that
 * check before inserting take a named database lock inside a transaction through
 * InDaemonTransactionAsync. HostPulseAsync records one host's pulse, then uses the pulse settings
 * from GetPulseCfg to mark other active hosts inactive and remove their bindings.
 */
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Storage;
using Briraria.Platform.Daemon.Types;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Сервис управления хост-приложением демона
    /// </summary>
    public class AppHostService: IAppHostService
    {
        /// <summary>
        /// Фабрика для создания контекста БД демона
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        
        /// <summary>
        /// Датавремя с сервера БД
        /// </summary>
        private readonly IDbDateTime _dbDateTime;
        
        /// <summary>
        /// Хост демонов
        /// </summary>
        private readonly IDaemonHost _host;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="host">Хост демонов</param>
        /// <param name="scopeFactory"> Фабрика для создания контекста БД демона </param>
        /// <param name="dbDateTime">Датавремя с сервера БД</param>
        public AppHostService(IDaemonHost host, IServiceScopeFactory scopeFactory, IDbDateTime dbDateTime)
        {
            // No argument is checked for null here; a null dependency only shows up when a method
            // first uses it.
            _scopeFactory = scopeFactory;
            _dbDateTime = dbDateTime;
            _host = host;
        }

        /// <summary>
        /// Получить список хост-приложений
        /// </summary>
        /// <returns>Список объектов</returns>
        public async Task<IEnumerable<IAppHostVirtual?>> GetListAppHostsAsync()
        {
            // Starts as an empty sequence so a non-null value is returned even if the callback
            // never assigns it; ToArrayAsync runs inside the scope because the context is disposed
            // when InDaemonContextAsync returns.
            IEnumerable<IAppHostVirtual?> hosts = Enumerable.Empty<IAppHostVirtual>();
            await InDaemonContextAsync(async context =>
            {
                hosts = await context.AppHostsVirtual
                    .AsNoTracking()
                    .ToArrayAsync();
            });

            return hosts;
        }

        /// <summary>
        /// Создать системное хост-приложение
        /// </summary>
        /// <param name="name">Название хоста</param>
        /// <returns>Системный хост</returns>
        public async Task<IAppHostVirtual?> CreateSystemAppHostVirtualAsync(string name)
        {
            IAppHostVirtual systemAppHost = null;

            await InDaemonContextAsync(async daemonContext =>
            {
                // The lock key is the same for every name, so all system-host creations share one
                // key; the existence check and the insert both run inside that transaction.
                await InDaemonTransactionAsync(daemonContext, "AppHostVirtual_System", async transaction =>
                {
                    var appHostVirtual = await GetAppHostVirtual(daemonContext, name);

                    // When a host with this display name already exists, nothing is written and
                    // the method returns null, not the existing host; callers also get null when
                    // the lock call reports false.
                    if (appHostVirtual == null)
                    {
                        systemAppHost = daemonContext.CreateAppHostVirtual();
                        daemonContext.Add(systemAppHost);

                        systemAppHost.DisplayName = name;
                        // The owner is the current user id from the domain service, or 0 when that
                        // call returns null.
                        systemAppHost.UserId = (await _host.ServicesCollection.DomainService.GetUserIdAsync()) ?? 0;

                        await daemonContext.SaveChangesAsync();
                    }
                });
            });

            return systemAppHost;
        }

        /// <summary>
        /// Создать хост-приложение
        /// </summary>
        /// <param name="name">Название</param>
        /// <returns>Заголовок хоста</returns>
        public async Task<IAppHostVirtual?> CreateAppHostVirtualAsync(string name)
        {
            // Unlike CreateSystemAppHostVirtualAsync, there is no name check, lock or transaction
            // here, so each call inserts a new row even when the display name is already in use.
            IAppHostVirtual appHost = null;

            await InDaemonContextAsync(async daemonContext =>
            {
                appHost = daemonContext.CreateAppHostVirtual();
                // The entity is added before its properties are set; the values still reach the
                // database because SaveChangesAsync reads the tracked entity's current state.
                daemonContext.Add(appHost);

                appHost.DisplayName = name;
                appHost.UserId = (await _host.ServicesCollection.DomainService.GetUserIdAsync()) ?? 0;

                await daemonContext.SaveChangesAsync();
            });

            return appHost;
        }
        
        /// <summary>
        /// Получить заголовок хост-приложения по названию
        /// </summary>
        /// <param name="context">Контекст базы данных демона</param>
        /// <param name="name">Название</param>
        /// <returns>Заголовок</returns>
        private async Task<IAppHostVirtual?> GetAppHostVirtual(IDaemonContext context, string name)
        {
            // When several hosts share a display name, ordering by IsnAppHostVirtual descending
            // picks the one with the highest ISN; the untracked result is only used for the
            // existence check.
            return await context.AppHostsVirtual
                .AsNoTracking()
                .OrderByDescending(v => v.IsnAppHostVirtual)
                .FirstOrDefaultAsync(v => v.DisplayName == name);
        }

        /// <summary>
        /// Выполнить запрос к базе данных демона
        /// </summary>
        /// <param name="action">Действие</param>
        private async Task InDaemonContextAsync(Func<IDaemonContext, Task> action)
        {
            // The scope owns the resolved context and disposes it once the action's task
            // completes, so callers must finish every query and SaveChangesAsync inside the action
            // and pass results out through captured variables.
            using (var scope = _scopeFactory.CreateScope())
            {
                var context = scope.ServiceProvider.GetRequiredService<IDaemonContext>();

                await action.Invoke(context);
            }
        }
        
        /// <summary>
        /// Получить экземпляр хост-приложения
        /// </summary>
        /// <param name="machineName">Имя машинки</param>
        /// <param name="instanceName">Название хост-приложения</param>
        /// <returns>Экземпляр хост-приложения</returns>
        public async Task<IAppHostInstance?> GetInstanceOfAppHostInstance(string machineName, string instanceName)
        {
            IAppHostInstance instance = null;
            await InDaemonContextAsync(async context =>
            {
                // Returns null when no instance matches both the computer name and the instance
                // name.
                instance = await context.AppHostInstances
                    .Where(ahi => ahi.ComputerName == machineName && ahi.InstanceName == instanceName)
                    .AsNoTracking()
                    .FirstOrDefaultAsync();
            });

            return instance;
        }
        
        /// <summary>
        /// Создать экземпляр хост-приложения
        /// </summary>
        /// <param name="machineName">Имя машинки</param>
        /// <param name="instanceName">Название экземпляра</param>
        /// <returns>Экземпляр хост-приложения</returns>
        public async Task<IAppHostInstance?> CreateInstanceOfAppHostInstance(string machineName, string instanceName)
        {
            IAppHostInstance instance = null;
            await InDaemonContextAsync(async context =>
            {
                // Get-or-create: an existing match is returned as loaded, untracked, and nothing
                // is saved; a new instance is inserted only when no row matches both names.
                instance = context.AppHostInstances
                    .Where(ahi => ahi.ComputerName == machineName && ahi.InstanceName == instanceName)
                    .AsNoTracking()
                    .FirstOrDefault();
                
                if (instance == null)
                {
                    instance = context.CreateAppHostInstance();

                    instance.InstanceName = instanceName;
                    instance.ComputerName = machineName;
                    
                    context.Add(instance);
                    
                    await context.SaveChangesAsync();
                }
            });

            return instance;
        }

        /// <summary>
        /// Получить конфигурацию хост-приложения
        /// </summary>
        /// <param name="appHostInstance">Экземпляр хоста</param>
        /// <param name="port">Порт привязки</param>
        /// <returns>Конфигурация хоста</returns>
        public async Task<IAppHostConfig?> GetAppHostConfigAsync(IAppHostInstance appHostInstance, int port)
        {
            IAppHostConfig appHostConfig = null;
            await InDaemonContextAsync(async context =>
            {
                // Picks the newest configuration of the instance: rows are ordered by CreatedAt
                // ascending, LastOrDefaultAsync takes the last match, and its daemon-type links
                // are loaded with it.
                var config = await context.AppHostConfigs
                    .AsNoTracking()
                    .Include(config => config.AppHostConfigDaemonTypes)
                    .OrderBy(config => config.CreatedAt)
                    .LastOrDefaultAsync(config => config.IsnAppHostInstance == appHostInstance.IsnAppHostInstance);

                // Only that newest configuration is compared with the port; older ones are never
                // considered. Example: configs created at 10:00 with port 5000 and at 11:00 with
                // port 6000; asking for 5000 returns null, and asking for 6000 returns the 11:00
                // config.
                if (config != null && config.BindingPort == port)
                {
                    appHostConfig = config;
                }
            });

            return appHostConfig;
        }
        
        /// <summary>
        /// Создать конфигурацию хост-приложения
        /// </summary>
        /// <param name="appHostInstance">Экземпляр хост-приложения</param>
        /// <param name="port">Порт привязки</param>
        /// <param name="bindingType">Тип привязки</param>
        /// <param name="daemonTypeVersions">Версии интсанцированных типов демонов</param>
        /// <returns>Конфигурация хост-приложения</returns>
        public async Task<IAppHostConfig?> CreateAppHostConfigAsync(IAppHostInstance appHostInstance, int port, string bindingType, IEnumerable<IDaemonTypeVersion> daemonTypeVersions)
        {
            IAppHostConfig appHostConfig = null;
            await InDaemonContextAsync(async context =>
            {
                appHostConfig = context.CreateAppHostConfig();
                // .Value throws InvalidOperationException when the instance has no ISN, so the
                // instance must already come from the database, for example from
                // CreateInstanceOfAppHostInstance.
                appHostConfig.IsnAppHostInstance = appHostInstance.IsnAppHostInstance.Value;
                appHostConfig.BindingPort = port;
                appHostConfig.BindingType = bindingType;
                // CreatedAt comes from this machine's clock, while pulses use the database clock
                // through _dbDateTime; GetAppHostConfigAsync and GetRunningAppHostConfigsAsync use
                // this value to pick the newest config.
                appHostConfig.CreatedAt = DateTime.UtcNow;

                // One link row is made per daemon type version; an empty sequence gives a config
                // with no daemon types, and each version must already have an ISN.
                foreach (var version in daemonTypeVersions)
                {
                    // The link is not added to the context on its own; it is attached through the
                    // config's navigation collection, cast to ICollection so it can be added to.
                    var daemonSetting = context.CreateAppHostConfigDaemonType();
                    daemonSetting.IsnDaemonTypeVersion = version.IsnDaemonTypeVersion.Value;

                    ((ICollection<IAppHostConfigDaemonType>)appHostConfig.AppHostConfigDaemonTypes).Add(daemonSetting);
                }
                
                // Adding the config after the loop makes EF Core track the whole graph, so the
                // config and every link are inserted by the single SaveChangesAsync that follows.
                context.Add(appHostConfig);
                
                await context.SaveChangesAsync();
            });
            
            return appHostConfig;
        }
        
        /// <summary>
        /// Обновить конфигурацию хост-приложения
        /// </summary>
        /// <param name="isnAppHostConfig">ИСН конфигурации хоста</param>
        /// <param name="port">Порт</param>
        /// <param name="bindingType">Тип привязки</param>
        /// <returns>Конфигурация хоста</returns>
        public async Task<IAppHostConfig?> UpdateAppHostConfigAsync(long isnAppHostConfig, int port, string bindingType)
        {
            IAppHostConfig? appHostConfig = null;
            await InDaemonContextAsync(async context =>
            {
                // FirstAsync throws InvalidOperationException when no config has this ISN, and the
                // exception leaves the method. The query is tracked, so the two assignments are
                // written by SaveChangesAsync. CreatedAt is not changed, so an update does not
                // alter which config counts as newest.
                appHostConfig = await context.AppHostConfigs
                    .FirstAsync(config => config.IsnAppHostConfig == isnAppHostConfig);

                appHostConfig.BindingPort = port;
                appHostConfig.BindingType = bindingType;

                await context.SaveChangesAsync();
            });
            
            return appHostConfig;
        }
        
        /// <summary>
        /// Получить список всех запущенных хост-приложений
        /// </summary>
        /// <returns>Список хостов</returns>
        public async Task<IEnumerable<IAppHostConfig>> GetRunningAppHostConfigsAsync()
        {
            IEnumerable<IAppHostConfig> appHostConfigs = Enumerable.Empty<IAppHostConfig>();
            
            await InDaemonContextAsync(context =>
            {
                // For each host instance, only the newest config by CreatedAt is kept. The list is
                // then filtered in memory to configs whose pulse status is Active, so a config
                // with no pulse row is left out. AsSplitQuery loads each included navigation with
                // its own SQL statement.
                appHostConfigs = context.AppHostConfigs
                    .AsNoTracking()
                    .Include(config => config.AppHostInstance)
                    .Include(config => config.AppHostConfigDaemonTypes)
                    .Include(config => config.AppHostPulse)
                    .AsSplitQuery()
                    .GroupBy(config => config.IsnAppHostInstance)
                    .Select(config => config.OrderBy(config => config.CreatedAt)
                        .LastOrDefault())
                    .ToList()
                    .Where(config => config.AppHostPulse?.Status == StatusType.Active);

                // The callback has no asynchronous work; ToList already ran the query inside the
                // scope, and the trailing Where runs over that in-memory list after the scope
                // ends.
                return Task.CompletedTask;
            });
            
            return appHostConfigs;
        }
        
        /// <summary>
        /// Обработка пульса хост-приложения
        /// </summary>
        /// <param name="appHostConfigId">Ид. конфигурации хост-приложения</param>
        /// <param name="runId">Идентификатор запуска</param>
        /// <param name="status">Статус</param>
        /// <param name="message">Сообщение о пульсе</param>
        /// <returns>Объект пульса</returns>
        public async Task<IAppHostPulse?> HostPulseAsync(long appHostConfigId, string runId, StatusType status, string message)
        {
            IAppHostPulse pulse = null;

            await InDaemonContextAsync(async context =>
            {
                // Upsert of this host's pulse: the row for the config is loaded tracked, or
                // created when missing, then overwritten with the current time and the given run
                // id, status and message.
                pulse = context.AppHostPulses
                    .FirstOrDefault(p => p.IsnAppHostConfig == appHostConfigId);

                if (pulse == null)
                {
                    pulse = context.CreateAppHostPulse();
                    pulse.IsnAppHostConfig = appHostConfigId;
                    
                    context.Add(pulse);
                }
                
                // The timestamp comes from the database server, the same source the staleness
                // check below reads, so both sides of that comparison use one clock.
                pulse.Pulse = await _dbDateTime.UtcNowAsync();
                pulse.RunId = runId;
                pulse.Status = status;
                pulse.Message = message;

                await context.SaveChangesAsync();
            });
            
            // The settings are read only after the first scope has saved this pulse, so the saved
            // pulse stays even if reading the settings throws.
            var pulseCfg = await GetPulseCfg();

            // The sweep uses a second scope, so it cannot undo the saved pulse; any exception
            // inside it is logged and swallowed, and the method still returns the pulse.
            await InDaemonContextAsync(async context =>
            {
                try
                {
                    // The sender's own pulse is excluded, so a host reporting now is never marked
                    // inactive by its own heartbeat. The pulses are read in full first: PostgreSQL
                    // runs one command at a time on a connection, and the loop queries again.
                    foreach (var p in context.AppHostPulses.Where(p => p.IsnAppHostConfig != pulse.IsnAppHostConfig && p.Status == StatusType.Active).ToList())
                    {
                        // A host goes inactive when its last pulse is at least Delay seconds old.
                        // Example: with Delay 300, a pulse 299 s old stays Active, while one 300 s
                        // or 301 s old is marked Inactive. The current time is fetched again for
                        // each pulse.
                        if (!(await _dbDateTime.UtcNowAsync() - p.Pulse < TimeSpan.FromSeconds(pulseCfg.Delay)))
                        {
                            p.Status = StatusType.Inactive;
                            p.Message = "Хост недоступен";

                            // Looks up the instance behind the stale config so that all of that
                            // instance's bindings can be removed; this runs before
                            // SaveChangesAsync stores the new status.
                            var isn = await context.AppHostConfigs
                                .Where(config => config.IsnAppHostConfig == p.IsnAppHostConfig)
                                .Select(config => config.IsnAppHostInstance)
                                .FirstOrDefaultAsync();
                            
                            await _host.ServicesCollection.BindingService.RemoveAllHostBindings(isn);
                        }
                    }

                    // All status changes made in the loop are saved together in this one call.
                    await context.SaveChangesAsync();
                }
                catch (Exception ex)
                {
                    // The logger is created for the runtime type of this service.
                    _host.GetLogger(GetType()).LogError(ex, "Ошибка проверки пульса хостов");
                }
            });
            
            return pulse;
        }

        /// <summary>
        /// Получить "назначенные" экземпляры хост-приложения
        /// </summary>
        /// <param name="instanceIsn">ИСН хост-приложения</param>
        /// <returns>Назначенные экземпляры</returns>
        public async Task<IEnumerable<IAppHostAssignedInstance>> GetAppHostAssignedInstanceAsync(long instanceIsn)
        {
            IEnumerable<IAppHostAssignedInstance>? appHostAssignedInstances= null;
            await InDaemonContextAsync(async context =>
            {
                // The query is tracked and loads each assignment's virtual host, but the context
                // is disposed when the callback returns.
                appHostAssignedInstances = await context.AppHostAssignedInstances
                    .Where(inst => inst.IsnAppHostInstance == instanceIsn)
                    .Include(inst => inst.AppHostVirtual)
                    .ToListAsync();
            });
            return appHostAssignedInstances;
        }

        /// <summary>
        /// Получить количество "назначенных" экземпляров хост-приложения
        /// </summary>
        /// <param name="virtualHostIsn">ИСН виртуального хоста</param>
        /// <returns>Количество экземпляров</returns>
        public async Task<int> GetAppHostAssignedInstanceCountAsync(long virtualHostIsn)
        {
            var assignedAppHostCount = 0;
            await InDaemonContextAsync(async context =>
            {
                // Counts every assignment to the virtual host;
                // CreateAppHostAssignedInstanceWithOptionsCheckAsync runs the same count against
                // the configured maximum.
                assignedAppHostCount = await context.AppHostAssignedInstances
                    .Where(inst => inst.IsnAppHostVirtual == virtualHostIsn)
                    .CountAsync();
            });

            return assignedAppHostCount;
        }
        
        /// <summary>
        /// Создать экземпляр "назначенного" хост-приложения
        /// </summary>
        /// <param name="instanceIsn">ИСН экземпляра хост-приложения</param>
        /// <param name="hostIsn">ИСН виртуального хоста</param>
        /// <returns>Экземпляр назначенного хост-приложения</returns>
        public async Task<IAppHostAssignedInstance?> CreateAppHostAssignedInstanceAsync(long instanceIsn, long hostIsn)
        {
            IAppHostAssignedInstance appHostAssignedInstance = null;
            await InDaemonContextAsync(async context =>
            {
                // Inserts without checking that the virtual host exists or how many instances it
                // already has; the checked variant is
                // CreateAppHostAssignedInstanceWithOptionsCheckAsync.
                appHostAssignedInstance = context.CreateAppHostAssignedInstance();
                appHostAssignedInstance.IsnAppHostInstance = instanceIsn;
                appHostAssignedInstance.IsnAppHostVirtual = hostIsn;
                context.Add(appHostAssignedInstance);
                await context.SaveChangesAsync();
            });
            return appHostAssignedInstance;
        }
        
        /// <summary>
        /// Создать экземпляр "назначенного" хост-приложения
        /// </summary>
        /// <param name="instanceIsn">ИСН экземпляра хост-приложения</param>
        /// <param name="virtualHostIsn">ИСН виртуального хоста</param>
        /// <param name="options">Опции</param>
        /// <returns>Экземпляр назначанного хост-приложения</returns>
        public async Task<IAppHostAssignedInstance?> CreateAppHostAssignedInstanceWithOptionsCheckAsync(long instanceIsn, long virtualHostIsn, DaemonDomainOptions options)
        {
            IAppHostAssignedInstance newAssignedInstance = null;
            await InDaemonContextAsync(async daemonContext =>
            {
                // The lock key contains the virtual host ISN, for example 42 gives
                // AppHostAssignedInstance_IsnAppHostVirtual#42. Calls for different virtual hosts
                // use different keys, while calls for the same host share one.
                await InDaemonTransactionAsync(daemonContext, $"AppHostAssignedInstance_IsnAppHostVirtual#{virtualHostIsn}", async transaction =>
                {
                    // First condition: the virtual host must exist.
                    var appHostCanBeAssigned = await daemonContext.AppHostsVirtual
                        .AsNoTracking()
                        .FirstOrDefaultAsync(v => v.IsnAppHostVirtual == virtualHostIsn) != null;

                    if (appHostCanBeAssigned)
                    {
                        // Second condition, checked only when the host exists: the current count
                        // must be below the maximum. Example: a maximum of 3 with 2 assignments
                        // allows the insert, while 3 assignments give null. A maximum of 0 or less
                        // never allows one.
                        appHostCanBeAssigned = await daemonContext.AppHostAssignedInstances
                            .Where(inst => inst.IsnAppHostVirtual == virtualHostIsn)
                            .CountAsync() < options.MaxAppHostAssignedInstanceCount;
                    }

                    if (appHostCanBeAssigned)
                    {
                        newAssignedInstance = daemonContext.CreateAppHostAssignedInstance();
                        daemonContext.Add(newAssignedInstance);
                        newAssignedInstance.IsnAppHostInstance = instanceIsn;
                        newAssignedInstance.IsnAppHostVirtual = virtualHostIsn;

                        await daemonContext.SaveChangesAsync();
                    }
                });
            });
            // Null means the virtual host is missing, it is full, or the lock call reported false.
            return newAssignedInstance;
        }
        
        /// <summary>
        /// Получить список конфигураций хост-приложения
        /// </summary>
        /// <param name="isnHostConfig">ИСН конфигурации хост-приложения</param>
        /// <returns>Список конфигураций</returns>
        public async Task<IEnumerable<IAppHostConfigDaemonType>> GetAppHostConfigDaemonTypesAsync(long isnHostConfig)
        {
            IEnumerable<IAppHostConfigDaemonType> cfgs = null;
            await InDaemonContextAsync(async context =>
            {
                // Loads the config's daemon-type links with each link's version and that version's
                // daemon type; an unknown ISN gives an empty list.
                cfgs = await context.AppHostConfigDaemonTypes
                    .Where(cfg => cfg.IsnAppHostConfig == isnHostConfig)
                    .Include(cfg => cfg.DaemonTypeVersion)
                    .ThenInclude(ver => ver.DaemonType)
                    .ToListAsync();
            });

            return cfgs;
        }

        /// <summary>
        /// Получить параметры пульса
        /// </summary>
        /// <returns>Параметры пульса</returns>
        private async Task<Settings.Daemon.PulseCfg> GetPulseCfg()
        {
            //С новой scopedServiceProvider области доступа
            using var scope = _scopeFactory.CreateScope();
            var scopedServiceProvider = scope.ServiceProvider;

            var appsettings = scopedServiceProvider.GetRequiredService<AppSettings.IAppSettingsService>();
            // Stored pulse settings are returned when present; otherwise a default is created and
            // saved, so later calls find it.
            var pulseCfg = await appsettings.GetAsync<Settings.Daemon.PulseCfg>();

            if (pulseCfg == null)
            {
                var userId = await _host.ServicesCollection.DomainService.GetUserIdAsync() ?? 0;
                var mutationContextFactory = scopedServiceProvider.GetRequiredService<IMiddlewareContextFactory>();
                // The mutation context is created for the current user id, or "0" when there is
                // none. Rights verification is turned off both through the VERIFY_RIGHTS option
                // and through SetVerifyRights before the default is saved.
                var mutationContext = await mutationContextFactory.CreateMutationContextAsync(userId.ToString(), new Dictionary<string, object> { { "VERIFY_RIGHTS", false } });
                mutationContext.SetVerifyRights(false);

                // A Delay of 300 means the sweep in HostPulseAsync marks a host inactive after 300
                // seconds (five minutes) without a pulse.
                pulseCfg = new Settings.Daemon.PulseCfg { Delay = 300 }; //default pulse config
                await appsettings.SetAsync(pulseCfg, mutationContext);
            }

            return pulseCfg;
        }
        
        /// <summary>
        /// В транзакции
        /// </summary>
        /// <param name="context">Контекст</param>
        /// <param name="dbLockKey">Ключ блокировки</param>
        /// <param name="action">Действие</param>
        private async Task InDaemonTransactionAsync(IDaemonContext context, string dbLockKey, Func<IDbContextTransaction, Task> action)
        {
            // The whole block runs through the provider's execution strategy. A retry after a
            // transient failure begins a new transaction, takes the lock again and reruns the
            // action, so the action must be repeatable.
            var strategy = context.Database.CreateExecutionStrategy();

            await strategy.ExecuteAsync(async () =>
            {
                // Disposing the transaction without a commit rolls it back, which is what happens
                // when the lock call returns false.
                await using var transaction = await context.Database.BeginTransactionAsync();

                // When DbLock.GetAsync returns false, the action is skipped and no exception is
                // raised, so the callers' result variables keep their initial null.
                if (await Platform.Storage.Threading.DbLock.GetAsync(context.Database, dbLockKey))
                {
                    try
                    {
                        await action(transaction);

                        // The commit comes only after the action finishes, so the action's check
                        // and insert take effect together.
                        await transaction.CommitAsync();
                    }
                    catch
                    {
                        // The entities the action tracked go with the rollback, so a repeat
                        // starts from the database alone.
                        await transaction.RollbackAsync();
                        context.ChangeTracker.Clear();
                        // Rethrowing lets the execution strategy decide whether to retry;
                        // otherwise the error passes on to the caller.
                        throw;
                    }
                }
            });
        }
    }
}
