/*
 * Tests the store-backed daemon services, registered the way the program registers them, on a
 * fresh database for each test. Results come back through the services and through direct queries.
 * Each direct query opens its own scope, so it reads committed rows rather than entities tracked
 * in another context. Some tests change stored settings (pulse delay, domain options) or add a
 * host from another machine to reach particular branches. One test rebuilds the binding service
 * over a context whose first save fails, to check that a pulse still writes exactly one binding
 * under EF Core's retrying strategy.
 */
using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Example;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Services;
using Briraria.Platform.Daemon.Settings.Daemon;
using Briraria.Platform.Daemon.Storage;
using Briraria.Platform.Daemon.Types;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// The store-backed services as the program registers them, on a fresh database.
/// </summary>
public class StoreTests : IAsyncLifetime
{
    /// <summary>
    /// Replaced for each test by xUnit's new instance and InitializeAsync, so tests share no
    /// database state.
    /// </summary>
    private HostFactory _host;

    public async Task InitializeAsync() => _host = await new HostFactory().StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Resolved from the host's root provider on every call.
    /// </summary>
    private T Service<T>() => _host.Services.GetRequiredService<T>();

    private IAppHostService AppHosts => Service<IAppHostService>();

    /// <summary>
    /// The key of the started host's own instance; .Value throws if it is unset.
    /// </summary>
    private long OwnHost => _host.DaemonHost.HostInstance.IsnAppHostInstance.Value;

    /// <summary>
    /// The scope, and with it the context, is disposed when the method returns, so the query must
    /// finish materializing (ToListAsync, CountAsync, SingleAsync) inside the delegate.
    /// </summary>
    private async Task<T> InContext<T>(Func<IDaemonContext, Task<T>> query)
    {
        using var scope = _host.Services.CreateScope();
        return await query(scope.ServiceProvider.GetRequiredService<IDaemonContext>());
    }

    /// <summary>
    /// Sets up a second machine: an instance under "other-machine", a config on port 7000 with no
    /// daemon types, and one pulse with the given status, so Active makes it count as a running
    /// host.
    /// </summary>
    private async Task<(IAppHostInstance Instance, IAppHostConfig Config)> OtherHostAsync(string name, StatusType status)
    {
        var instance = await AppHosts.CreateInstanceOfAppHostInstance("other-machine", name);
        var config = await AppHosts.CreateAppHostConfigAsync(instance, 7000, "http", Array.Empty<IDaemonTypeVersion>());
        await AppHosts.HostPulseAsync(config.IsnAppHostConfig.Value, "run", status, "");
        return (instance, config);
    }

    [Fact]
    public async Task AppHostService_KeepsOneInstancePerNameAndTakesOnlyTheLatestConfig()
    {
        var first = await AppHosts.CreateInstanceOfAppHostInstance("machine", "instance");
        // Asking again with the same machine and name returns the same stored instance instead of
        // a second one.
        var second = await AppHosts.CreateInstanceOfAppHostInstance("machine", "instance");
        var versions = await InContext(c => c.DaemonTypeVersions.Take(2).ToListAsync());

        var config = await AppHosts.CreateAppHostConfigAsync(first, 7001, "http", versions);
        var found = await AppHosts.GetAppHostConfigAsync(first, 7001);
        // No config has been stored on 7002 yet.
        var otherPort = await AppHosts.GetAppHostConfigAsync(first, 7002);
        var types = await AppHosts.GetAppHostConfigDaemonTypesAsync(config.IsnAppHostConfig.Value);
        // A newer config on 7002 replaces the 7001 one in lookups, so the same 7001 query on the
        // next line returns null.
        await AppHosts.CreateAppHostConfigAsync(first, 7002, "http", versions);
        var olderPort = await AppHosts.GetAppHostConfigAsync(first, 7001);
        // Updates the first config's port and binding type in place and returns the changed row.
        var updated = await AppHosts.UpdateAppHostConfigAsync(config.IsnAppHostConfig.Value, 7003, "https");

        Assert.Equal(first.IsnAppHostInstance, second.IsnAppHostInstance);
        Assert.Equal(first.IsnAppHostInstance, (await AppHosts.GetInstanceOfAppHostInstance("machine", "instance")).IsnAppHostInstance);
        Assert.Null(await AppHosts.GetInstanceOfAppHostInstance("machine", "unknown"));
        Assert.Equal(config.IsnAppHostConfig, found.IsnAppHostConfig);
        // The config read back carries both daemon type versions it was created with.
        Assert.Equal(2, found.AppHostConfigDaemonTypes.Count());
        Assert.Null(otherPort);
        Assert.Null(olderPort);
        Assert.Equal(2, types.Count());
        // Each daemon type entry comes with its version and that version's type loaded.
        Assert.All(types, t => Assert.NotNull(t.DaemonTypeVersion.DaemonType.ClassName));
        Assert.Equal((7003L, "https"), (updated.BindingPort, updated.BindingType));
    }

    [Fact]
    public async Task HostPulse_KeepsOnePulseRow_AndMarksHostsSilentPastTheDelayInactive_RemovingTheirBindings()
    {
        var own = _host.DaemonHost.HostConfig.IsnAppHostConfig.Value;
        // The default pulse delay, checked before the test lowers it.
        Assert.Equal(300, (await Service<IAppSettingsService>().GetAsync<PulseCfg>()).Delay);
        var (other, otherConfig) = await OtherHostAsync("silent", StatusType.Active);
        var daemon = _host.Instance<RepeatingDaemon>().VirtualInstance.IsnDaemonInstance;
        await Service<IDaemonBindingService>().PulseDaemonBinding(daemon, other.IsnAppHostInstance.Value, "task");
        // The own host and the simulated one both count as running.
        Assert.Equal(2, (await AppHosts.GetRunningAppHostConfigsAsync()).Count());

        // Under the default delay, a pulse from the own host leaves the other host running.
        await AppHosts.HostPulseAsync(own, "run", StatusType.Active, "");
        Assert.Equal(2, (await AppHosts.GetRunningAppHostConfigsAsync()).Count());

        await Service<IAppSettingsService>().SetAsync(new PulseCfg { Delay = 1 }, null);
        await Task.Delay(1500);
        // With Delay set to 1 and a 1500 ms wait, the other host's last pulse is now older than
        // the delay when this pulse arrives.
        var pulse = await AppHosts.HostPulseAsync(own, "run", StatusType.Active, "тест");

        Assert.Equal("тест", pulse.Message);
        // Pulsing repeatedly updates the host's one pulse row rather than adding rows; the message
        // passed here is the one returned and stored.
        Assert.Equal(1, await InContext(c => c.AppHostPulses.CountAsync(p => p.IsnAppHostConfig == own)));
        var silent = await InContext(c => c.AppHostPulses.SingleAsync(p => p.IsnAppHostConfig == otherConfig.IsnAppHostConfig));
        Assert.Equal(StatusType.Inactive, silent.Status);
        Assert.Empty(await Service<IDaemonBindingService>().GetAllHostBinds(other.IsnAppHostInstance.Value));
        Assert.Equal(own, Assert.Single(await AppHosts.GetRunningAppHostConfigsAsync()).IsnAppHostConfig);
    }

    [Fact]
    public async Task VirtualHosts_SystemHostCreatedOnce_AndCheckedAssignmentsRefuseFullOrMissingHosts()
    {
        var domain = await AppHosts.CreateAppHostVirtualAsync("Domain");
        // "@System" already exists from the host's start, so this returns null, while the new name
        // "@New" creates a host.
        var system = await AppHosts.CreateSystemAppHostVirtualAsync("@System");
        var newSystem = await AppHosts.CreateSystemAppHostVirtualAsync("@New");
        var one = new DaemonDomainOptions { MaxAppHostAssignedInstanceCount = 1 };
        var (other, _) = await OtherHostAsync("assigned", StatusType.Active);

        var first = await AppHosts.CreateAppHostAssignedInstanceWithOptionsCheckAsync(OwnHost, domain.IsnAppHostVirtual.Value, one);
        var full = await AppHosts.CreateAppHostAssignedInstanceWithOptionsCheckAsync(other.IsnAppHostInstance.Value, domain.IsnAppHostVirtual.Value, one);
        // Key 999 names no virtual host, so the checked call returns null.
        var missing = await AppHosts.CreateAppHostAssignedInstanceWithOptionsCheckAsync(OwnHost, 999, new DaemonDomainOptions());
        // The unchecked call ignores the limit, which is why Domain ends with two assignments.
        await AppHosts.CreateAppHostAssignedInstanceAsync(other.IsnAppHostInstance.Value, domain.IsnAppHostVirtual.Value);

        Assert.Null(system);
        Assert.Equal("@New", newSystem.DisplayName);
        // Ordered by key, the hosts appear in creation order: @System from the start, then Domain,
        // then @New.
        Assert.Equal(new[] { "@System", "Domain", "@New" }, (await AppHosts.GetListAppHostsAsync()).OrderBy(v => v.IsnAppHostVirtual).Select(v => v.DisplayName));
        Assert.NotNull(first);
        Assert.Null(full);
        Assert.Null(missing);
        Assert.Equal(2, await AppHosts.GetAppHostAssignedInstanceCountAsync(domain.IsnAppHostVirtual.Value));
        Assert.Equal(new[] { "@System", "Domain" }, (await AppHosts.GetAppHostAssignedInstanceAsync(OwnHost)).Select(a => a.AppHostVirtual.DisplayName).OrderBy(n => n));
    }

    [Fact]
    public async Task BindingService_LaunchesFreeOrOwnDaemons_AndPicksTheLeastBoundActiveHost()
    {
        var bindings = Service<IDaemonBindingService>();
        // The daemon instance keys of the host's only virtual host.
        var daemons = _host.DaemonHost.VirtualHosts.Values.Single().Virtuals.Select(v => v.IsnDaemonInstance).ToList();
        var vhost = _host.VirtualHostId;
        var (other, _) = await OtherHostAsync("busy", StatusType.Active);
        var otherIsn = other.IsnAppHostInstance.Value;
        await AppHosts.CreateAppHostAssignedInstanceAsync(otherIsn, vhost);
        // Clears the bindings the running host already holds, so the checks start from none.
        await bindings.RemoveAllHostBindings(OwnHost);

        Assert.True(await bindings.DaemonNeedsLaunch(daemons[0], OwnHost));
        Assert.True(await bindings.HostInstanceIsUnloaded(OwnHost, vhost));

        await bindings.PulseDaemonBinding(daemons[0], OwnHost, "first");
        await bindings.PulseDaemonBinding(daemons[0], OwnHost, "second");
        await bindings.PulseDaemonBinding(daemons[1], OwnHost, "task");
        await bindings.PulseDaemonBinding(daemons[2], otherIsn, "task");

        // A daemon bound to this host still needs launching here.
        Assert.True(await bindings.DaemonNeedsLaunch(daemons[0], OwnHost));
        // A daemon bound to the other host does not.
        Assert.False(await bindings.DaemonNeedsLaunch(daemons[2], OwnHost));
        Assert.Equal("second", (await bindings.GetAllHostBinds(OwnHost)).Single(b => b.IsnDaemonInstance == daemons[0]).TaskId);
        Assert.Equal(2, (await bindings.GetAllHostBinds(OwnHost)).Count());
        Assert.False(await bindings.HostInstanceIsUnloaded(OwnHost, vhost));
        // With the own host holding two bindings and the other one, only the other host is
        // reported unloaded.
        Assert.True(await bindings.HostInstanceIsUnloaded(otherIsn, vhost));

        // A separate provider with retry-on-failure and an interceptor that fails the first save.
        await using var retried = new ServiceCollection()
            .AddDbContext<DaemonContext>(options => options.UseNpgsql(_host.ConnectionString, npgsql => npgsql.EnableRetryOnFailure()).AddInterceptors(new FirstSaveFails()))
            .AddScoped<IDaemonContext>(sp => sp.GetRequiredService<DaemonContext>())
            .BuildServiceProvider();
        await new DaemonBindingService(retried.GetRequiredService<IServiceScopeFactory>(), Service<IDbDateTime>()).PulseDaemonBinding(daemons[0], otherIsn, "retried");
        // After the retried save, the other host holds exactly one binding of daemons[0].
        Assert.Single(await bindings.GetAllHostBinds(otherIsn), b => b.IsnDaemonInstance == daemons[0]);

        await bindings.RemoveDaemonBinding(daemons[2], otherIsn);
        // Once its binding on the other host is removed, daemons[2] needs launching on this host.
        Assert.True(await bindings.DaemonNeedsLaunch(daemons[2], OwnHost));
        await bindings.RemoveAllHostBindings(OwnHost);
        Assert.Empty(await bindings.GetAllHostBinds(OwnHost));
    }

    /// <summary>
    /// Fails the first save of its context with a fault that the retrying strategy takes as transient.
    /// </summary>
    private class FirstSaveFails : SaveChangesInterceptor
    {
        /// <summary>
        /// Counts save attempts for this interceptor instance.
        /// </summary>
        private int _saves;

        public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default)
        {
            // The first call throws an NpgsqlException wrapping a TimeoutException, which the
            // retrying strategy treats as transient. Every later call saves normally.
            return _saves++ == 0 ? throw new NpgsqlException("Связь прервана", new TimeoutException()) : base.SavingChangesAsync(eventData, result, cancellationToken);
        }
    }

    [Fact]
    public async Task ConfigurationService_ReadsStoredSettingsByTypeOrName_DefaultProfileWhenNoneGiven()
    {
        var settings = Service<IAppSettingsService>();
        var configuration = Service<IDaemonConfigurationService>();
        await settings.SetAsync(new DefaultSettings { Limit = 1, Schedule = "a" }, null);
        // Profile "0" gets its own row; Schedule is left unset.
        await settings.SetAsync(new DefaultSettings { Limit = 2 }, null, "0");

        // Without a profile, the default-profile row is read (Limit 1, Schedule "a").
        DefaultSettings byType = await configuration.GetDaemonInstanceConfig(typeof(DefaultSettings));
        DefaultSettings byName = await configuration.GetDaemonInstanceConfig(typeof(DefaultSettings).Namespace, nameof(DefaultSettings), "0");
        var list = await configuration.GetDaemonListConfig(typeof(DefaultSettings).Namespace, nameof(DefaultSettings));

        Assert.Equal((1, "a"), (byType.Limit, byType.Schedule));
        Assert.Equal(2, byName.Limit);
        // The list is keyed by profile, with the default profile under "Default".
        Assert.Equal(new[] { "0", "Default" }, list.Keys.OrderBy(k => k));
        // No JobSettings are stored, so the list is empty and the single read is null.
        Assert.Empty(await configuration.GetDaemonListConfig(typeof(JobSettings)));
        Assert.Null(await configuration.GetDaemonInstanceConfig(typeof(JobSettings)));
    }

    [Fact]
    public async Task DaemonService_GetsOrCreatesGroupsTypesAndVersions_AndMovesInstances()
    {
        var daemons = Service<IDaemonService>();
        // The registration info for LongDaemon, taken from the types the host registered at start.
        var info = _host.DaemonHost.Types.First(t => t.Type == typeof(LongDaemon));
        var target = await AppHosts.CreateAppHostVirtualAsync("Target");

        var group = await daemons.GetOrCreateDaemonGroupAsync("New group");
        var type = await daemons.GetOrCreateDaemonTypeAsync(group, info);
        var version = await daemons.GetOrCreateDaemonTypeVersionAsync(type, info);
        // The instance is created on Target with id "7" and Disallowed, so its move can be checked
        // below.
        var instance = await daemons.CreateDaemonInstanceAsync(type, target.IsnAppHostVirtual.Value, "7", AllowedType.Disallowed);

        // Asking for the same group name returns the stored group rather than a new one.
        Assert.Equal(group.IsnDaemonGroup, (await daemons.GetOrCreateDaemonGroupAsync("New group")).IsnDaemonGroup);
        Assert.Equal(_host.Instance<LongDaemon>().VirtualInstance.IsnDaemonInstance, (await daemons.GetDaemonInstanceAsync(type, _host.VirtualHostId)).Single().IsnDaemonInstance);
        Assert.Equal(version.IsnDaemonTypeVersion, (await daemons.GetOrCreateDaemonTypeVersionAsync(type, info)).IsnDaemonTypeVersion);
        Assert.Equal(("7", AllowedType.Disallowed), (instance.DaemonInstanceId, instance.Allowed));
        // Seven instances are on the host's virtual host before the move, and eight after it.
        Assert.Equal(7, (await daemons.GetAllDaemonInstanceAsync(_host.VirtualHostId)).Count());

        await daemons.SetDaemonInstanceHostAsync(instance.IsnDaemonInstance.Value, _host.VirtualHostId);
        Assert.Equal(8, (await daemons.GetAllDaemonInstanceAsync(_host.VirtualHostId)).Count());
        Assert.Empty(await daemons.GetAllDaemonInstanceAsync(target.IsnAppHostVirtual.Value));
    }

    [Fact]
    public async Task GeneratedExtensions_ReturnRelatedRowsByKeyLists()
    {
        // Adds a second machine instance and config, giving two of each.
        var (other, otherConfig) = await OtherHostAsync("keys", StatusType.Active);
        var daemons = _host.DaemonHost.VirtualHosts.Values.Single().Virtuals.Select(v => v.IsnDaemonInstance).ToList();
        var repeating = _host.Instance<RepeatingDaemon>().VirtualInstance.IsnDaemonInstance;
        var free = _host.Instance<LongDaemon>().VirtualInstance.IsnDaemonInstance;
        await Service<IDaemonBindingService>().PulseDaemonBinding(free, other.IsnAppHostInstance.Value, "task");

        await InContext<object>(async context =>
        {
            var instances = await context.AppHostInstances.ToListAsync();
            var unsaved = context.CreateAppHostInstance();
            // The unsaved instance has no key and adds no config, so two configs come back, one
            // per saved instance.
            var configs = await context.AppHostConfigs_Queryable_Of(instances.Append(unsaved)).ToListAsync();
            Assert.Equal(2, configs.Count);
            // Passing each config twice still gives two instances, so repeated keys match each row
            // once.
            Assert.Equal(2, (await context.AppHostInstance_Queryable_Of(configs.Concat(configs)).ToListAsync()).Count);
            Assert.Equal(2, (await context.AppHostPulse_Queryable_Of(configs).ToListAsync()).Count);

            var byKeys = await context.DaemonInstance_Queryable_By_IsnDaemonInstance(new[] { new KeyRecord<long>(daemons[0]), new KeyRecord<long>(daemons[0]), new KeyRecord<long>(daemons[2]) }).ToListAsync();
            Assert.Equal(new[] { daemons[0], daemons[2] }, byKeys.Select(d => d.IsnDaemonInstance.Value).OrderBy(i => i));
            Assert.Empty(await context.DaemonInstance_Queryable_By_IsnDaemonInstance(Array.Empty<KeyRecord<long>>()).ToListAsync());

            var types = await context.DaemonType_Queryable_Of(byKeys).ToListAsync();
            Assert.Equal(2, types.Count);
            Assert.Equal(2, (await context.DaemonInstances_Queryable_Of(types).ToListAsync()).Count);

            var own = _host.DaemonHost.HostInstance.IsnAppHostInstance.Value;
            var otherIsn = other.IsnAppHostInstance.Value;
            // Both columns must match together: (other, free) is bound, while (own, free) matches
            // nothing.
            var pairs = await context.DaemonInstanceBind_Queryable_By_IsnAppHostInstanceAndIsnDaemonInstance(new[] { new KeyRecord<long, long>(otherIsn, free), new KeyRecord<long, long>(own, free) }).ToListAsync();
            var crossed = await context.DaemonInstanceBind_Queryable_By_IsnAppHostInstanceAndIsnDaemonInstance(new[] { new KeyRecord<long, long>(otherIsn, repeating) }).ToListAsync();
            Assert.Equal(otherIsn, Assert.Single(pairs).IsnAppHostInstance);
            Assert.Empty(crossed);
            Assert.Equal(otherIsn, Assert.Single(await context.AppHostInstance_Queryable_Of(pairs).ToListAsync()).IsnAppHostInstance);
            // InContext needs a result type, so the delegate returns null as an object.
            return null;
        });
    }
}
