/*
 * Each test starts its own program through HostFactory in InitializeAsync and disposes it in
 * DisposeAsync; xUnit makes a new class instance for every test, so no test shares a host with
 * another. A test calls DaemonHostController over HTTP, mostly by posting lists of instance GUIDs
 * to the one virtual host named in the query string. It then watches the daemon instances in
 * memory through _host until their state settles. Settings go straight into the settings store, so
 * the controller reads exactly what the test stored. Unknown GUIDs are mixed into posted lists,
 * and unknown ids into queries, to pin down that they are ignored or answered with 404.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Example;
using Briraria.Platform.Daemon.Types;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// Every action of DaemonHostController against the started program, as its users call it over HTTP.
/// </summary>
public class ControllerTests : IAsyncLifetime
{
    private HostFactory _host;

    public async Task InitializeAsync() => _host = await new HostFactory().StartAsync();

    public async Task DisposeAsync() => await _host.DisposeAsync();

    /// <summary>
    /// Query part naming the virtual host of the started program, which is the only one according
    /// to GetVirtualHostsId_ReturnsTheSystemVirtualHost.
    /// </summary>
    private string Virtual => $"virtualId={_host.VirtualHostId}";

    /// <summary>
    /// The response comes back unchecked, so an error status fails a test only where it calls
    /// EnsureSuccessStatusCode.
    /// </summary>
    private Task<HttpResponseMessage> Post(string action, params string[] guids) => _host.PostAsync($"/DaemonHost/{action}?{Virtual}", guids);

    /// <summary>
    /// Passes a null mutation context, which SetAsync accepts by using no cancellation token.
    /// SetAsync also replaces all rows of the same type and instance, so a later Store of a type
    /// overwrites an earlier one.
    /// </summary>
    private Task Store(object settings, string instance = "Default") => _host.Services.GetRequiredService<IAppSettingsService>().SetAsync(settings, null, instance);

    [Fact]
    public async Task GetDaemonHostConfig_ReturnsStateHostAndRunInPascalCase()
    {
        // The raw text is read first so the casing of property names can be checked. Deserializing
        // with default options is case-sensitive, so with camelCase names the typed checks below
        // would fail as well.
        var json = await _host.CreateClient().GetStringAsync("/DaemonHost/GetDaemonHostConfig");
        var config = JsonSerializer.Deserialize<DaemonHostConfig>(json);

        Assert.Contains("\"HostName\"", json);
        Assert.Equal(DaemonHostState.Running, config.State);
        Assert.Equal(Environment.MachineName, config.HostName);
        Assert.NotEqual(Guid.Empty, config.RunID);
    }

    [Fact]
    public async Task GetVirtualHostsId_ReturnsTheSystemVirtualHost()
    {
        var ids = await _host.GetAsync<List<long>>("/DaemonHost/GetVirtualHostsId");

        // A freshly started program is expected to have exactly one virtual host, the system one
        // named @System.
        Assert.Equal(_host.VirtualHostId, Assert.Single(ids));
        Assert.Equal("@System", _host.DaemonHost.VirtualHosts[ids[0]].Name);
    }

    [Fact]
    public async Task Listings_NestTheChildUnderItsParent_AndAnswer404ForUnknownHosts()
    {
        // The parent is started and awaited until it finishes, so that its child exists and has
        // finished before the three listings are taken.
        await Post("StartDaemonsOnVirtual", _host.Instance<ParentDaemon>().GUID);
        await HostFactory.WaitUntil(() => _host.Instance<ParentDaemon>().DaemonState == DaemonState.Finished);

        var byVirtual = await _host.InstancesAsync();
        // 999 names no virtual host. The list variant is expected to skip it, while the
        // single-host variant further down answers 404 for the same id.
        var byList = await (await _host.PostAsync("/DaemonHost/GetAllDaemonInstancesByListVirtuals", new[] { _host.VirtualHostId, 999 })).Content.ReadFromJsonAsync<List<DaemonInfoVM>>();
        var all = await _host.GetAsync<List<DaemonInfoVM>>("/DaemonHost/GetAllDaemonInstances");

        foreach (var listing in new[] { byVirtual, byList, all })
        {
            // All three listings must give the same shape. There are seven top-level instances,
            // and the child appears only inside its parent's DaemonChildrenInstances. A daemon
            // without children has null there, not an empty list.
            Assert.Equal(7, listing.Count);
            Assert.DoesNotContain(listing, d => d.DaemonInstance.TypeName == typeof(ChildDaemon).FullName);
            var parent = listing.Single(d => d.DaemonInstance.TypeName == typeof(ParentDaemon).FullName);
            var child = Assert.Single(parent.DaemonChildrenInstances);
            Assert.Equal("Дочерний демон примера", child.DisplayName);
            Assert.Equal(DaemonState.Finished, child.DaemonState);
            Assert.Contains("обработано от родителя", parent.DaemonInstance.CurrentMessage);
            Assert.Null(listing.Single(d => d.DaemonInstance.TypeName == typeof(LongDaemon).FullName).DaemonChildrenInstances);
        }
        var response = await _host.CreateClient().GetAsync("/DaemonHost/GetAllDaemonInstancesByVirtual?virtHostId=999");
        Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
    }

    [Fact]
    public async Task GetDaemonInstanceByVirtualAndGUID_ReturnsTheInstance_Or404()
    {
        var instance = _host.Instance<LongDaemon>();

        var found = await _host.GetAsync<DaemonInfoVM>($"/DaemonHost/GetDaemonInstanceByVirtualAndGUID?virtHostId={_host.VirtualHostId}&instanceGUID={instance.GUID}");
        // instanceGUID=unknown matches no instance and is expected to give 404 rather than an
        // empty result.
        var unknown = await _host.CreateClient().GetAsync($"/DaemonHost/GetDaemonInstanceByVirtualAndGUID?virtHostId={_host.VirtualHostId}&instanceGUID=unknown");

        Assert.Equal(instance.GUID, found.DaemonInstance.GUID);
        // The view model carries the stored keys: the daemon instance's Isn taken from its virtual
        // instance, and the host instance's Isn taken from the daemon host.
        Assert.Equal(instance.VirtualInstance.IsnDaemonInstance, found.DaemonInstance.DaemonInstanceIsn);
        Assert.Equal(_host.DaemonHost.HostInstance.IsnAppHostInstance, found.DaemonInstance.HostInstanceIsn);
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }

    [Fact]
    public async Task GetAllDaemonsTypes_ListsTheLoadedModulesTypes()
    {
        var types = await _host.GetAsync<List<TypeInfoVM>>("/DaemonHost/GetAllDaemonsTypes");

        // Eight daemon types across the loaded modules. The schedule daemon is the sample whose
        // kind, job configuration type and group are checked.
        Assert.Equal(8, types.Count);
        var schedule = types.Single(t => t.TypeName == typeof(ScheduleDaemon).FullName);
        Assert.Equal(DaemonKindType.Schedule, schedule.Kind);
        Assert.Equal(typeof(ScheduleJobConfig).FullName, schedule.JobConfigurationTypeName);
        Assert.Equal("Example", schedule.Group);
    }

    [Fact]
    public async Task ReloadAllHosts_RebuildsTheInstancesFromTheStore()
    {
        var before = _host.Instance<LongDaemon>();

        await _host.PostAsync("/DaemonHost/ReloadAllHosts");
        // The reload finishes asynchronously, so the test waits until some virtual host again
        // holds seven instances and none of them has the old GUID.
        await HostFactory.WaitUntil(() => _host.DaemonHost.VirtualHosts.Values.Any(v => v.Instances.Count == 7 && !v.Instances.ContainsKey(before.GUID)));

        var after = _host.Instance<LongDaemon>();
        // A reload gives each instance a new GUID but keeps its stored Isn, so the GUID belongs to
        // one run and the Isn survives across runs.
        Assert.NotEqual(before.GUID, after.GUID);
        Assert.Equal(before.VirtualInstance.IsnDaemonInstance, after.VirtualInstance.IsnDaemonInstance);
    }

    [Fact]
    public async Task StartDaemonsOnVirtual_StartsUserConfigOnlyWithStoredConfiguration_AndAutoConfigWithout()
    {
        var configured = _host.Instance<ConfiguredDaemon>();
        var auto = _host.Instance<LongDaemon>();

        // LongDaemon needs no stored configuration and reaches Running. ConfiguredDaemon stays
        // Initialized because nothing is stored for it yet. The unknown GUID must not stop the
        // other two from being handled.
        await Post("StartDaemonsOnVirtual", configured.GUID, auto.GUID, "unknown");
        await HostFactory.WaitUntil(() => auto.DaemonState == DaemonState.Running);
        Assert.Equal(DaemonState.Initialized, configured.DaemonState);

        // Storing JobSettings alone does not let ConfiguredDaemon start; it is still Initialized
        // after the second start request.
        await Store(new JobSettings { UseDaemonSchedule = "0 3 * * *" });
        await Post("StartDaemonsOnVirtual", configured.GUID);
        Assert.Equal(DaemonState.Initialized, configured.DaemonState);

        // Once DefaultSettings is stored as well, the same start request succeeds and the daemon
        // runs through to Finished.
        await Store(new DefaultSettings());
        await Post("StartDaemonsOnVirtual", configured.GUID);
        await HostFactory.WaitUntil(() => configured.DaemonState == DaemonState.Finished);
    }

    [Fact]
    public async Task StopDaemonsOnVirtual_StopsARunningDaemon()
    {
        var daemon = _host.Instance<LongDaemon>();
        await Post("StartDaemonsOnVirtual", daemon.GUID);
        await HostFactory.WaitUntil(() => daemon.DaemonState == DaemonState.Running);

        // The unknown GUID in the list must not make the request fail.
        var response = await Post("StopDaemonsOnVirtual", daemon.GUID, "unknown");

        response.EnsureSuccessStatusCode();
        await HostFactory.WaitUntil(() => daemon.DaemonState == DaemonState.Stopped);
    }

    [Fact]
    public async Task TerminateDaemonsOnVirtual_StopsAndRunsTheDaemonAgain()
    {
        var info = _host.Instance<LongDaemon>();
        var daemon = (LongDaemon)info.Instance;
        await Post("StartDaemonsOnVirtual", info.GUID);
        await HostFactory.WaitUntil(() => info.DaemonState == DaemonState.Running);

        await Post("TerminateDaemonsOnVirtual", info.GUID);

        // Runs counts the runs of the same daemon object, so 2 means terminate stopped it and ran
        // it once more. The half-second pause then checks that it stays Running afterwards.
        await HostFactory.WaitUntil(() => daemon.Runs == 2);
        await Task.Delay(500);
        Assert.Equal(DaemonState.Running, info.DaemonState);

        // With FailsWhenStopped set, stopping the daemon fails. The request must still return
        // within ten seconds, because WaitAsync throws TimeoutException after that, and the daemon
        // must still be run a third time.
        daemon.FailsWhenStopped = true;
        await Post("TerminateDaemonsOnVirtual", info.GUID).WaitAsync(TimeSpan.FromSeconds(10));
        await HostFactory.WaitUntil(() => daemon.Runs == 3);
    }

    [Fact]
    public async Task RunNowDaemonsOnVirtual_RunsAStoppedDaemonOnce()
    {
        var info = _host.Instance<RepeatingDaemon>();
        // Waiting for Waiting before stopping ensures the message already holds an iteration line,
        // since Last throws when no line matches.
        await HostFactory.WaitUntil(() => info.DaemonState == DaemonState.Waiting);
        await Post("StopDaemonsOnVirtual", info.GUID);
        await HostFactory.WaitUntil(() => info.DaemonState == DaemonState.Stopped);
        var last = info.CurrentMessage.Split('\n').Last(m => m.Contains("Итерация"));

        await Post("RunNowDaemonsOnVirtual", info.GUID);

        // Checked with no wait: run-now is expected to have finished one iteration by the time the
        // request returns.
        Assert.NotEqual(last, info.CurrentMessage.Split('\n').Last(m => m.Contains("Итерация")));
        await HostFactory.WaitUntil(() => info.DaemonState == DaemonState.Stopped);
        var once = info.CurrentMessage.Split('\n').Last(m => m.Contains("Итерация"));
        // After three seconds the daemon must still be Stopped with the same last iteration line.
        // Run-now runs once and does not restart the repetition.
        await Task.Delay(3000);
        Assert.Equal(DaemonState.Stopped, info.DaemonState);
        Assert.Equal(once, info.CurrentMessage.Split('\n').Last(m => m.Contains("Итерация")));
    }

    [Fact]
    public async Task SetScheduleNextLaunchTime_TakesTheCronGiven_OrTheStoredJobConfiguration()
    {
        var schedule = _host.Instance<ScheduleDaemon>();
        var other = _host.Instance<LongDaemon>();

        // Cron 0 0 1 1 * is midnight on 1 January. Its next occurrence always falls in the
        // following year, whatever day the test runs. The non-schedule daemon gets no launch date,
        // and the unknown GUID is skipped.
        await _host.PostAsync("/DaemonHost/SetScheduleNextLaunchTime", new DaemonInstancesShedule { InstancesGuids = [schedule.GUID, other.GUID, "unknown"], Schedule = "0 0 1 1 *" });

        Assert.Equal(new DateTime(DateTime.Now.Year + 1, 1, 1), schedule.NextLaunchDate);
        Assert.Null(other.NextLaunchDate);

        // With no cron posted, the schedule is read from the ScheduleJobConfig stored under the
        // instance's ConfigProfile rather than Default. 0 12 1 6 * is noon on 1 June, hence month
        // 6 and hour 12.
        await Store(new ScheduleJobConfig { UseDaemonSchedule = "0 12 1 6 *" }, schedule.VirtualInstance.ConfigProfile);
        await _host.PostAsync("/DaemonHost/SetScheduleNextLaunchTime", new DaemonInstancesShedule { InstancesGuids = [schedule.GUID] });

        Assert.Equal(6, schedule.NextLaunchDate.Value.Month);
        Assert.Equal(12, schedule.NextLaunchDate.Value.Hour);
    }

    [Fact]
    public async Task StopDaemonHost_StopsTheHostAndMarksItsPulseInactive()
    {
        // Stopping the host is expected to set its state to Stopped, leave no running app host
        // configs, and remove every daemon binding of its host instance.
        var response = await _host.PostAsync("/DaemonHost/StopDaemonHost");

        response.EnsureSuccessStatusCode();
        Assert.Equal(DaemonHostState.Stopped, _host.DaemonHost.Config.State);
        var running = await _host.Services.GetRequiredService<Interfaces.Services.IAppHostService>().GetRunningAppHostConfigsAsync();
        Assert.Empty(running);
        Assert.Empty(await _host.Services.GetRequiredService<Interfaces.Services.IDaemonBindingService>().GetAllHostBinds(_host.DaemonHost.HostInstance.IsnAppHostInstance.Value));
    }

    [Fact]
    public async Task SetupConfigs_ReturnStoredSettings_TheSetupOneFallingBackToTheTypesDefaults()
    {
        var query = $"{Virtual}&typeName={typeof(ConfiguredDaemon).FullName}";

        var setup = await _host.GetAsync<DaemonSetupConfigVM>($"/DaemonHost/GetDaemonSetupConfigByTypeName?{query}");
        var user = await _host.GetAsync<DaemonSetupConfigVM>($"/DaemonHost/GetDaemonUserSetupConfigByTypeName?{query}");
        // With nothing stored, the setup config is the settings type's defaults serialized (Limit
        // 10, Schedule null), while the user config is null.
        Assert.Equal("{\"Limit\":10,\"Schedule\":null}", setup.SetupConfig);
        Assert.Equal(typeof(JobSettings).FullName, setup.JobConfigTypeName);
        Assert.Null(user.SetupConfig);

        // Once DefaultSettings with Limit 5 is stored under Default, both endpoints return the
        // stored value, serialized identically.
        await Store(new DefaultSettings { Limit = 5 });
        setup = await _host.GetAsync<DaemonSetupConfigVM>($"/DaemonHost/GetDaemonSetupConfigByTypeName?{query}");
        user = await _host.GetAsync<DaemonSetupConfigVM>($"/DaemonHost/GetDaemonUserSetupConfigByTypeName?{query}");
        Assert.Equal("{\"Limit\":5,\"Schedule\":null}", setup.SetupConfig);
        Assert.Equal(setup.SetupConfig, user.SetupConfig);

        // A type name that no loaded module declares gives 404.
        var unknown = await _host.CreateClient().GetAsync($"/DaemonHost/GetDaemonSetupConfigByTypeName?{Virtual}&typeName=Unknown");
        Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
    }
}
