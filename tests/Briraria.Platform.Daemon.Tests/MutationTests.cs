/*
 * Tests the daemon edit rules against a freshly started host's store. Each test adds, changes or
 * removes entities through the scoped IDaemonContext, passes the change-tracker entry to an
 * IDaemonMutationService hook along with the shared MutationContext, and then saves. A refusal
 * must be a BusinessLogicException whose message equals a localized Errors entry. The hook runs
 * after the entity is tracked and before SaveChangesAsync. After a refused hook the tracker is
 * cleared, so the rejected entity is not written by the next save. xUnit builds a new instance for
 * each test, so InitializeAsync and DisposeAsync give every test its own host, scope, context and
 * MutationContext.
 */
using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Localization;
using Briraria.Platform.Daemon.Types;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// The edit rules, called as the platform's editing pipeline calls them: a change tracked in a MutationContext over the
/// store, the hook called with its entry, then the change saved.
/// </summary>
public class MutationTests : IAsyncLifetime
{
    /// <summary>
    /// Started anew for each test; its root provider also supplies the rule and settings services
    /// through the properties below.
    /// </summary>
    private HostFactory _host;
    /// <summary>
    /// Owns _db; disposing it in DisposeAsync disposes the context.
    /// </summary>
    private IServiceScope _scope;
    /// <summary>
    /// The one context the tests edit and the hooks are handed, so tracked but unsaved changes are
    /// visible in both places.
    /// </summary>
    private IDaemonContext _db;
    /// <summary>
    /// Built over the same _db with the arguments "1" and null as they stand; every hook call below
    /// receives this instance.
    /// </summary>
    private MutationContext _context;

    public async Task InitializeAsync()
    {
        _host = await new HostFactory().StartAsync();
        // A scope is needed because IDaemonContext is resolved as a scoped service rather than
        // from the root provider.
        _scope = _host.Services.CreateScope();
        _db = _scope.ServiceProvider.GetRequiredService<IDaemonContext>();
        _context = new MutationContext(_db, "1", null);
    }

    public async Task DisposeAsync()
    {
        // The scope goes first because its services come from the host's provider, which the next
        // line disposes.
        _scope.Dispose();
        await _host.DisposeAsync();
    }

    private IDaemonMutationService Rules => _host.Services.GetRequiredService<IDaemonMutationService>();

    private IAppSettingsService Settings => _host.Services.GetRequiredService<IAppSettingsService>();

    /// <summary>
    /// SingleAsync throws when no host or more than one host has the name, so each lookup also
    /// checks the name is stored exactly once. The query tracks the returned entity, which lets the
    /// test find its entry later.
    /// </summary>
    private Task<IAppHostVirtual> Virtual(string name) => _db.AppHostsVirtual.SingleAsync(v => v.DisplayName == name);

    /// <summary>
    /// Assert.ThrowsAsync accepts only that exact exception type, not a derived one. The returned
    /// message is compared with an Errors entry.
    /// </summary>
    private async Task<string> Refusal(Func<Task> hook)
    {
        return (await Assert.ThrowsAsync<BusinessLogicException>(hook)).Message;
    }

    /// <summary>
    /// Creates the entity without tracking it; the caller adds or removes it. A userId of -1 is how
    /// the tests reach the undefined-user refusal.
    /// </summary>
    private IAppHostVirtual NewVirtual(string name, long userId = 1)
    {
        var host = _db.CreateAppHostVirtual();
        host.DisplayName = name;
        host.UserId = userId;
        return host;
    }

    [Fact]
    public async Task AppHostVirtualLogic_GuardsTheSystemHostAndUniqueNames()
    {
        Assert.Equal(Errors.AddedSystemAppHostVirtual, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, _db.Add(NewVirtual("@System")))));
        Assert.Equal(Errors.AddedAppHostVirtualUserUndefined, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, _db.Add(NewVirtual("Domain", -1)))));
        _db.ChangeTracker.Clear();

        var domain = _db.Add(NewVirtual("Domain"));
        await Rules.AppHostVirtualLogicAsync(_context, domain);
        await _db.SaveChangesAsync();
        // The first "Domain" is now saved, so an added duplicate is refused by comparison against
        // stored rows.
        Assert.Equal(Errors.AddedAppHostVirtualNotUniq, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, _db.Add(NewVirtual("Domain")))));
        _db.ChangeTracker.Clear();

        var other = _db.Add(NewVirtual("Other"));
        await Rules.AppHostVirtualLogicAsync(_context, other);
        await _db.SaveChangesAsync();
        ((IAppHostVirtual)other.Entity).DisplayName = "Domain";
        // The property was set on the entity directly, so DetectChanges is needed for the entry to
        // record the new DisplayName before the hook reads it.
        _db.ChangeTracker.DetectChanges();
        Assert.Equal(Errors.AddedAppHostVirtualNotUniq, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, other)));
        ((IAppHostVirtual)other.Entity).DisplayName = "@System";
        _db.ChangeTracker.DetectChanges();
        // Renaming to the system host's name fails with its own error, not the uniqueness one.
        Assert.Equal(Errors.ModifiedAppHostVirtualSystemDisplayName, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, other)));
        ((IAppHostVirtual)other.Entity).DisplayName = "Renamed";
        _db.ChangeTracker.DetectChanges();
        await Rules.AppHostVirtualLogicAsync(_context, other);
        await _db.SaveChangesAsync();

        var system = await Virtual("@System");
        system.DisplayName = "System";
        // Virtual returns the entity, not its entry, so the entry is taken from the tracker, which
        // holds it because the query tracked it.
        Assert.Equal(Errors.ModifiedSystemAppHostVirtualNameDenied, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, _db.ChangeTracker.Entries<IAppHostVirtual>().Single(e => e.Entity == system))));
        // The name is restored first, so the refusal that follows comes from the deletion alone
        // and not from a rename.
        system.DisplayName = "@System";
        Assert.Equal(Errors.DeleteSystemAppHostVirtualDenied, await Refusal(() => Rules.AppHostVirtualLogicAsync(_context, _db.Remove(system))));
    }

    [Fact]
    public async Task AppHostVirtualLogic_DeletingAHostLoadsItsInstancesAndAssignments()
    {
        var daemonType = await _db.DaemonTypes.FirstAsync();
        // The services create a host holding one daemon instance and one assignment of this
        // machine's own instance, so the removed host has one row of each.
        var domain = await _host.Services.GetRequiredService<IAppHostService>().CreateAppHostVirtualAsync("Domain");
        await _host.Services.GetRequiredService<IDaemonService>().CreateDaemonInstanceAsync(daemonType, domain.IsnAppHostVirtual.Value, "Default");
        await _host.Services.GetRequiredService<IAppHostService>().CreateAppHostAssignedInstanceAsync(_host.DaemonHost.HostInstance.IsnAppHostInstance.Value, domain.IsnAppHostVirtual.Value);
        var stored = await _db.AppHostsVirtual.SingleAsync(v => v.DisplayName == "Domain");

        await Rules.AppHostVirtualLogicAsync(_context, _db.Remove(stored));
        await Rules.DeleteDaemonInstancesAsync(_context, stored);
        await _db.SaveChangesAsync();

        // Once saved, the loaded host's navigations still hold one instance and one assignment,
        // which shows the hooks filled them while handling the removal.
        Assert.Single(stored.DaemonInstances);
        Assert.Single(stored.AppHostAssignedInstances);
        Assert.False(await _db.DaemonInstances.AnyAsync(i => i.IsnAppHostVirtual == domain.IsnAppHostVirtual));
    }

    [Fact]
    public async Task AppHostAssignedInstanceLogic_RefusesPastTheLimitAndTheLossOfEverySystemAssignment()
    {
        var system = await Virtual("@System");
        var hosts = _host.Services.GetRequiredService<IAppHostService>();
        var second = await hosts.CreateInstanceOfAppHostInstance("machine", "second");
        await Settings.SetAsync(new DaemonDomainOptions { MaxAppHostAssignedInstanceCount = 1 }, null);

        // Builds an untracked assignment of the second machine's instance to @System; called once
        // per attempt, because a cleared tracker drops the earlier entity.
        IAppHostAssignedInstance Assignment()
        {
            var assignment = _db.CreateAppHostAssignedInstance();
            assignment.IsnAppHostVirtual = system.IsnAppHostVirtual;
            assignment.IsnAppHostInstance = second.IsnAppHostInstance;
            return assignment;
        }
        var message = await Refusal(() => Rules.AppHostAssignedInstanceLogicAsync(_context, _db.Add(Assignment())));
        Assert.Equal(Errors.ExceedMaxAppHostAssignedInstanceCount, message);
        _db.ChangeTracker.Clear();

        var single = await _db.AppHostAssignedInstances.SingleAsync();
        // Removing the only stored @System assignment is refused.
        Assert.Equal(Errors.DeleteSingleSystemAppHostInstanceDenied, await Refusal(() => Rules.AppHostAssignedInstanceLogicAsync(_context, _db.Remove(single))));
        _db.ChangeTracker.Clear();

        await Settings.SetAsync(new DaemonDomainOptions { MaxAppHostAssignedInstanceCount = 2 }, null);
        var entry = _db.Add(Assignment());
        await Rules.AppHostAssignedInstanceLogicAsync(_context, entry);
        await _db.SaveChangesAsync();
        _db.ChangeTracker.Clear();

        var both = await _db.AppHostAssignedInstances.ToListAsync();
        var removed = both.Select(a => _db.Remove(a)).ToList();
        // Both assignments are tracked as Removed, so the hook, handed just one of them, refuses
        // because no @System assignment would remain.
        Assert.Equal(Errors.DeleteAllSystemAppHostInstancesDenied, await Refusal(() => Rules.AppHostAssignedInstanceLogicAsync(_context, removed[0])));
        _db.ChangeTracker.Clear();

        // When only one of the two is removed, the hook allows it and one assignment is left.
        await Rules.AppHostAssignedInstanceLogicAsync(_context, _db.Remove(both[1]));
        await _db.SaveChangesAsync();
        Assert.Equal(1, await _db.AppHostAssignedInstances.CountAsync());
    }

    [Fact]
    public async Task DeleteAppHostAssignedInstances_RefusesTheInstanceWhoseSystemAssignmentIsNotStored()
    {
        var system = await Virtual("@System");
        var instance = _db.CreateAppHostInstance();
        var assignment = _db.CreateAppHostAssignedInstance();
        assignment.IsnAppHostVirtual = system.IsnAppHostVirtual;
        // The instance is never added or saved; its only link to @System is this in-memory
        // assignment.
        instance.AppHostAssignedInstances = [assignment];

        // A null instance returns without a refusal.
        await Rules.DeleteAppHostAssignedInstancesAsync(_context, null);
        await Rules.DeleteAppHostAssignedInstancesAsync(_context, instance);
        // Deletes every stored assignment directly in the database, bypassing the tracker, so the
        // next call finds none stored.
        await _db.AppHostAssignedInstances.ExecuteDeleteAsync();

        Assert.Equal(Errors.DeleteSingleSystemAppHostInstanceDenied, await Refusal(() => Rules.DeleteAppHostAssignedInstancesAsync(_context, instance)));
    }

    [Fact]
    public async Task DaemonInstanceLogic_NamesNewInstances_AndKeepsTheMultiInstanceLimits()
    {
        var group = await _db.DaemonGroups.FirstAsync();
        var types = await _db.DaemonTypes.Include(t => t.DaemonTypeVersions).ToListAsync();
        // Single throws if a type has more than one version, so each type is chosen by its only
        // version's MultiInstance value.
        var standby = types.First(t => t.DaemonTypeVersions.Single().MultiInstance == MultiInstanceType.Standby);
        var parallel = types.First(t => t.DaemonTypeVersions.Single().MultiInstance == MultiInstanceType.Parallel);
        var domain = await _host.Services.GetRequiredService<IAppHostService>().CreateAppHostVirtualAsync("Domain");
        var cooperative = _db.CreateDaemonType();
        cooperative.IsnDaemonGroup = group.IsnDaemonGroup.Value;
        cooperative.ClassName = cooperative.DaemonName = "Cooperative";
        var version = _db.CreateDaemonTypeVersion();
        version.MultiInstance = MultiInstanceType.Cooperative;
        version.DaemonType = cooperative;
        // Adding the version also adds the untracked type it points to, so one save stores both.
        _db.Add(version);
        await _db.SaveChangesAsync();

        // "set" is a placeholder that the hook replaces; each call runs the hook and saves, and by
        // default uses the Domain host.
        async Task<IDaemonInstance> Add(IDaemonType type, long? virtualHost = null)
        {
            var instance = _db.CreateDaemonInstance();
            instance.IsnDaemonType = type.IsnDaemonType.Value;
            instance.IsnAppHostVirtual = virtualHost ?? domain.IsnAppHostVirtual.Value;
            instance.DaemonInstanceId = "set";
            var entry = _db.Add(instance);
            await Rules.DaemonInstanceLogicAsync(_context, entry);
            await _db.SaveChangesAsync();
            return instance;
        }

        // The first Parallel instance on Domain gets the id "Default" in place of the placeholder.
        Assert.Equal("Default", (await Add(parallel)).DaemonInstanceId);
        Assert.Equal(Errors.AddParallelDaemonInstanceDenied, await Refusal(() => Add(parallel)));
        _db.ChangeTracker.Clear();
        Assert.Equal(Errors.AddStandbyDaemonInstanceDenied, await Refusal(() => Add(standby)));
        _db.ChangeTracker.Clear();

        // Cooperative instances are numbered across virtual hosts: "0" on Domain and "1" on the
        // host's own virtual host, each with DisplayName "JOB" plus its id.
        var first = await Add(cooperative);
        var second = await Add(cooperative, _host.VirtualHostId);
        Assert.Equal(("0", "JOB0"), (first.DaemonInstanceId, first.DisplayName));
        Assert.Equal(("1", "JOB1"), (second.DaemonInstanceId, second.DisplayName));
        // The id is changed and saved without the hook, to show how the next number is chosen.
        second.DaemonInstanceId = "4";
        await _db.SaveChangesAsync();
        // The next id is "5", one more than the highest stored "4", not the count of existing
        // instances (which would give "2").
        Assert.Equal(("5", "JOB5"), ((await Add(cooperative)).DaemonInstanceId, _db.DaemonInstances.OrderBy(i => i.IsnDaemonInstance).Last().DisplayName));
    }

    [Fact]
    public async Task DeleteDaemonInstanceConfiguration_DeletesTheJobSettings_AndTheSharedOnesWithTheLastInstance()
    {
        var daemons = _host.Services.GetRequiredService<IDaemonService>();
        // The single ConfiguredDaemon instance created when the host started.
        var stored = await _db.DaemonInstances.Include(i => i.DaemonType).SingleAsync(i => i.DaemonType.ClassName == typeof(ConfiguredDaemon).FullName);
        var other = await daemons.CreateDaemonInstanceAsync(stored.DaemonType, _host.VirtualHostId, "7");
        await Settings.SetAsync(new JobSettings { UseDaemonSchedule = "default" }, null);
        await Settings.SetAsync(new JobSettings { UseDaemonSchedule = "seven" }, null, "7");
        // JobSettings are stored for the default profile and for profile "7"; DefaultSettings only
        // for the default profile.
        await Settings.SetAsync(new DefaultSettings(), null);

        // Clearing the configuration of instance "7" removes only that profile's JobSettings; the
        // default-profile JobSettings and the DefaultSettings stay while another instance of the
        // type exists.
        await Rules.DeleteDaemonInstanceConfigurationAsync(_context, other);
        Assert.Null(await Settings.GetAsync(typeof(JobSettings), "7"));
        Assert.NotNull(await Settings.GetAsync(typeof(JobSettings)));
        Assert.NotNull(await Settings.GetAsync(typeof(DefaultSettings)));

        // Deleted directly, so the started instance is the only one of its type when its virtual
        // host is handled next.
        await _db.DaemonInstances.Where(i => i.IsnDaemonInstance == other.IsnDaemonInstance).ExecuteDeleteAsync();
        var virtualHost = await _db.AppHostsVirtual.Include(v => v.DaemonInstances).SingleAsync(v => v.IsnAppHostVirtual == _host.VirtualHostId);
        // With the last instance gone, its JobSettings and the DefaultSettings are both removed.
        await Rules.DeleteDaemonInstancesAsync(_context, virtualHost);

        Assert.Null(await Settings.GetAsync(typeof(JobSettings)));
        Assert.Null(await Settings.GetAsync(typeof(DefaultSettings)));
    }
}
