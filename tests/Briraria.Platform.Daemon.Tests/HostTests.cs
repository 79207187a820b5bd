/*
 * These tests check what one daemon host does on its own. Each test starts its own `HostFactory`
 * on a new database and disposes it through `await using`. Results are awaited by polling
 * `WaitUntil` with a timeout, or checked after a fixed delay when the expected outcome is that
 * nothing happens. Some tests change the database directly, either through the EF context in a
 * service scope or through admin SQL on the server's `postgres` database. The last test adds a
 * second program on the same database.
 */
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Example;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// What the host does by itself: its pulse, the self-starting and scheduled daemons, errors, and the rules that decide
/// where a daemon runs.
/// </summary>
public class HostTests
{
    [Fact]
    public async Task StartUp_RegistersHostAndTypes_KeepsItsPulse_AndRepeatsTheSelfStartingDaemon()
    {
        await using var host = await new HostFactory().StartAsync();
        var repeating = host.Instance<RepeatingDaemon>();

        // Seeing a second iteration message shows that the self-starting daemon repeats without
        // any request.
        await HostFactory.WaitUntil(() => repeating.CurrentMessage?.Contains("Итерация 2") == true, 10);

        // The database is new, so exactly one running host config is expected. Its pulse must be
        // `Active`, carry this run's id and lie within a minute of now.
        var running = Assert.Single(await host.Services.GetRequiredService<IAppHostService>().GetRunningAppHostConfigsAsync());
        Assert.Equal(StatusType.Active, running.AppHostPulse.Status);
        Assert.Equal(host.DaemonHost.Config.RunID.ToString(), running.AppHostPulse.RunId);
        Assert.InRange(running.AppHostPulse.Pulse, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(host.DaemonHost.Types.Count(), running.AppHostConfigDaemonTypes.Count());
        // The parent daemon is not started by itself, and no instance of kind `Child` appears on
        // the virtual host.
        Assert.Equal(DaemonState.Initialized, host.Instance<ParentDaemon>().DaemonState);
        Assert.DoesNotContain(host.DaemonHost.VirtualHosts.Values.Single().Instances.Values, i => i.VirtualInstance.Info.Kind == DaemonKindType.Child);
        Assert.Contains(await host.Services.GetRequiredService<IDaemonBindingService>().GetAllHostBinds(host.DaemonHost.HostInstance.IsnAppHostInstance.Value),
            b => b.IsnDaemonInstance == repeating.VirtualInstance.IsnDaemonInstance);
    }

    [Fact]
    public async Task ScheduleDaemon_RunsOnceWhenItsLaunchDateComes()
    {
        await using var host = await new HostFactory().StartAsync();
        var schedule = host.Instance<ScheduleDaemon>();
        // No launch date exists until a schedule is set.
        Assert.Null(schedule.NextLaunchDate);

        // The six-field expression has a seconds field and matches every second. A single matching
        // message line after 2.5 more seconds shows that a schedule daemon runs once, not once per
        // match.
        await host.PostAsync("/DaemonHost/SetScheduleNextLaunchTime", new DaemonInstancesShedule { InstancesGuids = [schedule.GUID], Schedule = "* * * * * *" });

        await HostFactory.WaitUntil(() => schedule.CurrentMessage?.Contains("Выполнено по расписанию") == true, 10);
        await Task.Delay(2500);
        Assert.Single(schedule.CurrentMessage.Split('\n'), m => m.Contains("Выполнено по расписанию"));
    }

    [Fact]
    public async Task FailingDaemon_EndsInErrorWithItsMessage_InTheErrorContainer()
    {
        await using var host = await new HostFactory().StartAsync();
        var failing = host.Instance<FailingDaemon>();

        // The virtual host id goes in the query string, and the body is the array of instance
        // GUIDs.
        await host.PostAsync($"/DaemonHost/StartDaemonsOnVirtual?virtualId={host.VirtualHostId}", new[] { failing.GUID });
        await HostFactory.WaitUntil(() => failing.DaemonState == DaemonState.Error);

        var listed = (await host.InstancesAsync()).Single(d => d.DaemonInstance.GUID == failing.GUID).DaemonInstance;
        // `EndsWith` is used because the listed message may carry text before the daemon's own
        // error message.
        Assert.EndsWith("Пример ошибки демона", listed.ErrorMessage);
        // The error container must hold exactly one entry, with the daemon's display name, the
        // virtual host's name and its id.
        var error = Assert.Single(host.DaemonHost.DaemonErrorContainer.Errors);
        Assert.Equal(("Демон с ошибкой", "@System", host.VirtualHostId), (error.DaemonName, error.VirtHostName, error.VirtHostId));
    }

    [Fact]
    public async Task ClosedDatabase_ResetsAndHoldsOrdinaryDaemons_WhileTechnologicOnesWorkOn()
    {
        await using var host = await new HostFactory().StartAsync();
        var ordinary = host.Instance<LongDaemon>();
        var technologic = host.Instance<TechnologicDaemon>();
        await host.PostAsync($"/DaemonHost/StartDaemonsOnVirtual?virtualId={host.VirtualHostId}", new[] { ordinary.GUID });
        await HostFactory.WaitUntil(() => ordinary.DaemonState == DaemonState.Running && technologic.DaemonState == DaemonState.Running);
        var database = new NpgsqlConnectionStringBuilder(host.ConnectionString).Database;

        // `ALLOW_CONNECTIONS false` only refuses new sessions, so `Admin` also ends the host's
        // open ones, and the host's next query then fails.
        await Admin(host, $"ALTER DATABASE \"{database}\" ALLOW_CONNECTIONS false", database);
        try
        {
            Assert.True(await host.DaemonHost.IsDbClosed());
            await HostFactory.WaitUntil(() => ordinary.DaemonState == DaemonState.Initialized);
            // A direct start attempt must leave the ordinary daemon `Initialized` while the
            // database is closed. The technologic daemon keeps `Running` all the time.
            await ordinary.Instance.StartDaemonAsync(host.DaemonHost.CancellationToken);
            await Task.Delay(500);
            Assert.Equal(DaemonState.Initialized, ordinary.DaemonState);
            Assert.Equal(DaemonState.Running, technologic.DaemonState);
        }
        finally
        {
            // The restore runs in `finally`; otherwise a failed assert would leave the database
            // closed, and disposing the host would then fail.
            await Admin(host, $"ALTER DATABASE \"{database}\" ALLOW_CONNECTIONS true", database);
        }
        Assert.False(await host.DaemonHost.IsDbClosed());
    }

    /// <summary>
    /// Runs a statement on the server's own database and drops the connections to the test database.
    /// </summary>
    private static async Task Admin(HostFactory host, string statement, string database)
    {
        // This connects to `postgres` because the test database may be refusing connections. With
        // pooling off, the admin session really closes rather than staying in a pool.
        var builder = new NpgsqlConnectionStringBuilder(host.ConnectionString) { Database = "postgres", Pooling = false };
        await using var connection = new NpgsqlConnection(builder.ConnectionString);
        await connection.OpenAsync();
        await using (var command = new NpgsqlCommand(statement, connection))
        {
            await command.ExecuteNonQueryAsync();
        }
        // Only sessions on the test database are matched, so the admin session on `postgres`
        // survives its own terminate.
        await using (var terminate = new NpgsqlCommand("SELECT pg_terminate_backend(pid) FROM pg_stat_activity WHERE datname = @database", connection))
        {
            terminate.Parameters.AddWithValue("database", database);
            await terminate.ExecuteNonQueryAsync();
        }
    }

    [Fact]
    public async Task DisallowedDaemon_IsNotStartedByTheHost()
    {
        await using var host = await new HostFactory().StartAsync();
        // The database id is taken before the row is changed. The scoped EF context is used inside
        // a scope of its own and then dropped.
        var isn = host.Instance<RepeatingDaemon>().VirtualInstance.IsnDaemonInstance;
        using (var scope = host.Services.CreateScope())
        {
            var context = scope.ServiceProvider.GetRequiredService<IDaemonContext>();
            (await context.DaemonInstances.SingleAsync(i => i.IsnDaemonInstance == isn)).Allowed = AllowedType.Disallowed;
            await context.SaveChangesAsync();
        }

        // A reload makes the host re-read the instance's `Allowed` flag from the database.
        await host.DaemonHost.ReloadAllHosts();
        await Task.Delay(2500);

        // The instance is looked up again after the reload, so the check reads what the host holds
        // now.
        var repeating = host.Instance<RepeatingDaemon>();
        Assert.Equal(AllowedType.Disallowed, repeating.VirtualInstance.Allowed);
        Assert.Equal(DaemonState.Initialized, repeating.DaemonState);
        // A null message shows the daemon never ran in the 2.5 seconds.
        Assert.Null(repeating.CurrentMessage);
    }

    [Fact]
    public async Task SecondProgram_RunsParallelDaemons_AndTakesOverTheStandbyOneOnlyWhenTheFirstStops()
    {
        await using var first = await new HostFactory().StartAsync();
        await using var second = await new HostFactory(first.ConnectionString).StartAsync();
        var firstRepeating = first.Instance<RepeatingDaemon>();
        var secondRepeating = second.Instance<RepeatingDaemon>();

        // Both programs build the same virtual host from the shared database, but each registers
        // its own host instance.
        Assert.Equal(first.VirtualHostId, second.VirtualHostId);
        Assert.NotEqual(first.DaemonHost.HostInstance.IsnAppHostInstance, second.DaemonHost.HostInstance.IsnAppHostInstance);
        await HostFactory.WaitUntil(() => firstRepeating.CurrentMessage?.Contains("Итерация 2") == true, 10);
        // Only the first program runs the repeating daemon; the second holds it on standby. The
        // technologic daemon runs on both programs at once.
        Assert.Null(secondRepeating.CurrentMessage);
        await HostFactory.WaitUntil(() => first.Instance<TechnologicDaemon>().DaemonState == DaemonState.Running && second.Instance<TechnologicDaemon>().DaemonState == DaemonState.Running);
        Assert.Equal(2, (await first.Services.GetRequiredService<IAppHostService>().GetRunningAppHostConfigsAsync()).Count());

        await first.PostAsync("/DaemonHost/StopDaemonHost");

        // Stopping the first host through its endpoint lets the second start its own first
        // iteration within 15 seconds.
        await HostFactory.WaitUntil(() => secondRepeating.CurrentMessage?.Contains("Итерация 1") == true, 15);
        Assert.Equal(DaemonState.Stopped, firstRepeating.DaemonState);
    }
}
