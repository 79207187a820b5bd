using System.Net.Http.Json;
using System.Text.Json;
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Types;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// The program itself on Kestrel at a free port of 127.0.0.1, with the example module and the tests' module loaded,
/// on a database of its own unless one is handed in (a second program on the same database).
/// </summary>
public class HostFactory : WebApplicationFactory<Program>
{
    private static int _databases;
    private static readonly List<HostFactory> Running = new();
    private readonly Dictionary<string, string> _settings;

    public HostFactory(string connectionString = null, Dictionary<string, string> settings = null)
    {
        ConnectionString = connectionString ?? CreateDatabase();
        _settings = settings ?? new();
        UseKestrel(0);
    }

    public string ConnectionString { get; }

    public IDaemonHost DaemonHost => Services.GetRequiredService<IDaemonHost>();

    public static JsonSerializerOptions Json { get; } = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A new empty database on the server that DAEMON_TEST_CONNECTION names.
    /// </summary>
    public static string CreateDatabase()
    {
        var baseConnection = Environment.GetEnvironmentVariable("DAEMON_TEST_CONNECTION")
            ?? throw new InvalidOperationException("DAEMON_TEST_CONNECTION is not set: run the tests through scripts/test.sh");
        var builder = new NpgsqlConnectionStringBuilder(baseConnection);
        var name = $"{builder.Database}_{Environment.ProcessId}_{Interlocked.Increment(ref _databases)}";
        using (var connection = new NpgsqlConnection(baseConnection))
        {
            connection.Open();
            using var command = new NpgsqlCommand($"CREATE DATABASE \"{name}\"", connection);
            command.ExecuteNonQuery();
        }
        builder.Database = name;
        return builder.ConnectionString;
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("ConnectionStrings:Daemon", ConnectionString);
        builder.UseSetting("DaemonModules:0", "Briraria.Platform.Daemon.Example");
        builder.UseSetting("DaemonModules:1", "Briraria.Platform.Daemon.Tests");
        foreach (var setting in _settings)
        {
            builder.UseSetting(setting.Key, setting.Value);
        }
    }

    /// <summary>
    /// Starts the program and waits until its host has built its virtual hosts and finished its first pulse, which
    /// stores the default pulse settings.
    /// </summary>
    public async Task<HostFactory> StartAsync()
    {
        StartServer();
        lock (Running)
        {
            Running.Add(this);
        }
        await WaitUntil(() => DaemonHost.Config.State == DaemonHostState.Running);
        var hosts = Services.GetRequiredService<Interfaces.Services.IAppHostService>();
        while (!(await hosts.GetRunningAppHostConfigsAsync()).Any(c => c.IsnAppHostConfig == DaemonHost.HostConfig.IsnAppHostConfig))
        {
            await Task.Delay(100);
        }
        var settings = Services.GetRequiredService<AppSettings.IAppSettingsService>();
        while (await settings.GetAsync<Settings.Daemon.PulseCfg>() == null)
        {
            await Task.Delay(100);
        }
        return this;
    }

    /// <summary>
    /// Stops the daemon host and lets its daemons end before the program goes: disposing stops the program from two
    /// threads at once. The process-wide service provider of the daemons is handed back to a program still running.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        if (DaemonHost.Config.State == DaemonHostState.Running)
        {
            await DaemonHost.StopHost();
        }
        var instances = DaemonHost.VirtualHosts.Values.SelectMany(v => v.Instances.Values).ToList();
        await WaitUntil(() => instances.All(i => i.DaemonState != DaemonState.Running && i.DaemonState != DaemonState.Waiting), 10);
        lock (Running)
        {
            Running.Remove(this);
            if (Running.Count > 0)
            {
                Daemon.Services.DaemonServiceProvider.ServiceProvider = Running[^1].Services;
            }
        }
        await base.DisposeAsync();
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The condition was not met in time");
            }
            await Task.Delay(100);
        }
    }

    public async Task<T> GetAsync<T>(string uri)
    {
        return await CreateClient().GetFromJsonAsync<T>(uri, Json);
    }

    public async Task<HttpResponseMessage> PostAsync(string uri, object body = null)
    {
        return await CreateClient().PostAsJsonAsync(uri, body);
    }

    /// <summary>
    /// The instance of the daemon type on the host's first virtual host.
    /// </summary>
    public DaemonInstanceInfo Instance<T>()
    {
        return DaemonHost.VirtualHosts.Values.SelectMany(v => v.Instances.Values)
            .First(i => i.VirtualInstance.Info.Type == typeof(T));
    }

    public long VirtualHostId => DaemonHost.VirtualHosts.Keys.First();

    public async Task<List<DaemonInfoVM>> InstancesAsync()
    {
        return await GetAsync<List<DaemonInfoVM>>($"/DaemonHost/GetAllDaemonInstancesByVirtual?virtHostId={VirtualHostId}");
    }
}
