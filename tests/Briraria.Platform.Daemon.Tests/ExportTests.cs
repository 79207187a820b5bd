/*
 * These tests check the report export and the cross-host interaction service, with two programs
 * started on one database. The fixture starts `_first` on a fresh database, then starts `_second`
 * on `_first`'s connection string, and disposes them in reverse order. Every call goes through
 * `_first`'s services, so any effect seen on `_second` must have crossed hosts. `ExportAsync`
 * first stores a known setting value, then requests a report whose filters mix real ids with the
 * unknown id 999. The export tests read the returned stream as a workbook or as a PDF, and the
 * interaction tests count instances, send actions and poll daemon state.
 */
using System.Net.Http.Json;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Example;
using Briraria.Platform.Daemon.Interfaces.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.DependencyInjection;
using UglyToad.PdfPig;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// The report export and the cross-host interaction, with two programs on the same database.
/// </summary>
public class ExportTests : IAsyncLifetime
{
    /// <summary>
    /// `_first` owns the database and serves every call; `_second` shares its database and virtual
    /// host, so it counts as the remote host.
    /// </summary>
    private HostFactory _first;
    private HostFactory _second;

    public async Task InitializeAsync()
    {
        _first = await new HostFactory().StartAsync();
        // `_second` can only start once `_first` has created the database, because it takes
        // `_first`'s connection string.
        _second = await new HostFactory(_first.ConnectionString).StartAsync();
    }

    public async Task DisposeAsync()
    {
        // Disposing `_second` first means `HostFactory.DisposeAsync` hands the process-wide daemon
        // service provider back to `_first`, which is still running at that point.
        await _second.DisposeAsync();
        await _first.DisposeAsync();
    }

    /// <summary>
    /// Resolved from `_first` only; the tests below expect it to reach `_second`'s daemons as well.
    /// </summary>
    private IDaemonInteractionService Interaction => _first.Services.GetRequiredService<IDaemonInteractionService>();

    private long Isn(HostFactory host) => host.DaemonHost.HostInstance.IsnAppHostInstance.Value;

    private async Task<MemoryStream> ExportAsync(ExportFormat format, bool settings)
    {
        // The limit is stored as 42 before each export, so the settings columns hold a value the
        // test can count.
        await _first.Services.GetRequiredService<IAppSettingsService>().SetAsync(new DefaultSettings { Limit = 42 }, null);
        // Both the virtual host 999 and the host 999 do not exist; the test expects them to add
        // nothing to the report. `RepeatingDaemon` is asked for under profile "Other", and the
        // test expects it to be left out.
        return await _first.Services.GetRequiredService<IDaemonExportInfoService>().ExportAsync(new ExportInfoVM
        {
            VirtualHosts =
            [
                new VirtualHostInfo { VirtualHostId = 999, AppHostsId = [Isn(_first)] },
                new VirtualHostInfo { VirtualHostId = _first.VirtualHostId, AppHostsId = [Isn(_first), 999, Isn(_second)] }
            ],
            Daemons =
            [
                new DaemonTypeInfo { TypeName = typeof(ConfiguredDaemon).FullName, Profiles = ["Default"] },
                new DaemonTypeInfo { TypeName = typeof(RepeatingDaemon).FullName, Profiles = ["Other"] },
                new DaemonTypeInfo { TypeName = typeof(ScheduleDaemon).FullName, Profiles = ["Default"] }
            ],
            UseDaemonSettings = settings,
            ExportFormat = format
        });
    }

    [Fact]
    public async Task ExportAsync_WritesTheVirtualHostItsHostsAndTheirDaemons_WithSettingsAsXlsx()
    {
        // The expected counts are: one virtual-host header, because 999 matches nothing; two
        // host-name headers, one each for `_first` and `_second`; and "42" twice.
        using var stream = await ExportAsync(ExportFormat.Csv, true);

        using var workbook = new XLWorkbook(stream);
        var cells = workbook.Worksheet(1).CellsUsed().Select(c => c.GetString()).ToList();
        Assert.Equal(1, cells.Count(c => c == "Виртуальный хост (домен)"));
        Assert.Contains("@System", cells);
        Assert.Equal(2, cells.Count(c => c == "Название хоста"));
        // A host's name is expected as the machine name, a hyphen, and the instance name.
        Assert.Contains($"{Environment.MachineName} - {_second.DaemonHost.HostInstance.InstanceName}", cells);
        Assert.Equal(2, cells.Count(c => c == "Активный"));
        Assert.Equal(4, cells.Count(c => c == "Техническое наименование ФЗ"));
        Assert.Equal(2, cells.Count(c => c == typeof(ConfiguredDaemon).FullName));
        Assert.DoesNotContain(typeof(RepeatingDaemon).FullName, cells);
        Assert.Equal(2, cells.Count(c => c == "Пространство имен"));
        Assert.Equal(2, cells.Count(c => c == "42"));

        // The same export without daemon settings must lack the namespace header, so that column
        // depends on `UseDaemonSettings`.
        using var plain = new XLWorkbook(await ExportAsync(ExportFormat.Csv, false));
        Assert.DoesNotContain(plain.Worksheet(1).CellsUsed(), c => c.GetString() == "Пространство имен");
    }

    [Fact]
    public async Task ExportAsync_WritesTheSameReportAsPdf()
    {
        using var stream = await ExportAsync(ExportFormat.Pdf, true);

        // `ToArray` copies the whole buffer, whatever the stream's position.
        using var pdf = PdfDocument.Open(stream.ToArray());
        // Page texts are joined with spaces so that one search covers every page.
        var text = string.Join(" ", pdf.GetPages().Select(p => p.Text));
        Assert.Contains("@System", text);
        Assert.Contains("Активный", text);
        Assert.Contains(typeof(ConfiguredDaemon).FullName, text);
        // The settings property name appears in the PDF, which shows the settings section is
        // exported.
        Assert.Contains("Limit", text);
    }

    [Fact]
    public async Task Interaction_ListsInstancesAcrossTheRunningHosts()
    {
        // Fourteen instances are expected in total, spread over exactly two host instances.
        var all = (await Interaction.GetAllDaemonInstancesAsync()).ToList();
        // Filtering by `LongDaemon` is expected to give two instances, one on each host.
        var byVirtual = await Interaction.GetDaemonInstancesFromVirtualAsync(_first.VirtualHostId, typeof(LongDaemon).FullName);
        var byList = await Interaction.GetDaemonInstancesFromListVirtualsAsync([_first.VirtualHostId]);
        // An unknown virtual host gives an empty result, not an error.
        var noVirtual = await Interaction.GetDaemonInstancesFromVirtualAsync(999);
        // This filters by `_second`'s host and the example namespace: four instances, all of them
        // on `_second`.
        var byHost = await Interaction.GetAllDaemonInstancesFromHostAsync(Isn(_second), "Briraria.Platform.Daemon.Example");

        Assert.Equal(14, all.Count);
        Assert.Equal(2, all.Select(d => d.DaemonInstance.HostInstanceIsn).Distinct().Count());
        Assert.Equal(2, byVirtual.Count());
        Assert.Equal(14, byList.Count());
        Assert.Empty(noVirtual);
        Assert.Equal(4, byHost.Count());
        Assert.All(byHost, d => Assert.Equal(Isn(_second), d.DaemonInstance.HostInstanceIsn));
        Assert.Empty(await Interaction.GetAllDaemonInstancesFromHostAsync(999));
    }

    [Fact]
    public async Task Interaction_ActionsReachTheHostThatHoldsTheDaemon()
    {
        // The daemon is `_second`'s, but the command goes through `_first` with the shared virtual
        // host id. `_first`'s own `LongDaemon` staying `Initialized` shows that only the holding
        // host acted.
        var daemon = _second.Instance<LongDaemon>();
        var vhost = _first.VirtualHostId;

        await Interaction.StartDaemonsOnVirtualAsync(vhost, [daemon.GUID]);
        await HostFactory.WaitUntil(() => daemon.DaemonState == DaemonState.Running);
        Assert.Equal(DaemonState.Initialized, _first.Instance<LongDaemon>().DaemonState);

        await Interaction.TerminateDaemonsOnVirtualAsync(vhost, [daemon.GUID]);
        await HostFactory.WaitUntil(() => ((LongDaemon)daemon.Instance).Runs == 2);

        await Interaction.StopDaemonsOnVirtualAsync(vhost, [daemon.GUID]);
        await HostFactory.WaitUntil(() => daemon.DaemonState == DaemonState.Stopped);

        var repeating = _second.Instance<RepeatingDaemon>();
        // The test waits for `Waiting` so that the stop lands between iterations. The last message
        // is then recorded, so that the change after `RunNow` proves a run happened from
        // `Stopped`.
        await HostFactory.WaitUntil(() => _first.Instance<RepeatingDaemon>().DaemonState == DaemonState.Waiting);
        await Interaction.StopDaemonsOnVirtualAsync(vhost, [_first.Instance<RepeatingDaemon>().GUID]);
        await HostFactory.WaitUntil(() => _first.Instance<RepeatingDaemon>().DaemonState == DaemonState.Stopped);
        var last = _first.Instance<RepeatingDaemon>().CurrentMessage;
        await Interaction.RunNowDaemonsOnVirtualAsync(vhost, [_first.Instance<RepeatingDaemon>().GUID]);
        await HostFactory.WaitUntil(() => _first.Instance<RepeatingDaemon>().CurrentMessage != last);
    }

    [Fact]
    public async Task Interaction_GivesHostUrlsAndTheTypesOfTheRunningHosts()
    {
        // The expected URL is `_second`'s client base address without its trailing slash; an
        // unknown host gives an empty string.
        var url = await Interaction.GetHostUrlAsync(Isn(_second));
        var types = await Interaction.GetAllDaemonsTypesAsync();

        Assert.Equal(_second.CreateClient().BaseAddress.ToString().TrimEnd('/'), url);
        Assert.Equal(string.Empty, await Interaction.GetHostUrlAsync(999));
        // Eight daemon types are expected across the running hosts.
        Assert.Equal(8, types.Count());
    }
}
