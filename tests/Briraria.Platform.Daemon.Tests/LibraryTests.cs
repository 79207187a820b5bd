/*
 * These tests call library pieces directly, with no host running. They cover exception messages,
 * XML serialization through a string and a file, path validation, date arithmetic for delays, and
 * the view model built from a type registration. Each test is self-contained; only the XML test
 * touches the disk, through a temporary file.
 */
using System.Text;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Example;
using Briraria.Platform.Daemon.Exceptions;
using Briraria.Platform.Daemon.Extensions;
using Briraria.Platform.Daemon.Properties;
using Briraria.Platform.Daemon.Types;
using Briraria.Platform.Daemon.Utils;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// A plain payload with a parameterless constructor and public settable properties, used for the
/// XML round trip.
/// </summary>
public class Sample
{
    public string Name { get; set; }
    public int Count { get; set; }
}

/// <summary>
/// The module's own library calls, as a caller uses them.
/// </summary>
public class LibraryTests
{
    [Fact]
    public void InvalidDaemonConfigException_FormsItsMessageFromNoneOneOrSeveralMessages()
    {
        var prefix = Resources.DaemonInvalidParams;

        // A repeated trailing period collapses to one. An empty array gives the prefix, a space
        // and a lone period. A single message gives the same form as a string. Two or more become
        // numbered lines, and each line gains a period if it lacks one.
        Assert.Equal($"{prefix} Bad value.", new InvalidDaemonConfigException("Bad value..").Message);
        Assert.Equal($"{prefix} .", new InvalidDaemonConfigException(Array.Empty<string>()).Message);
        Assert.Equal($"{prefix} Only.", new InvalidDaemonConfigException(new[] { "Only." }).Message);
        Assert.Equal($"{prefix}{Environment.NewLine}1. First.{Environment.NewLine}2. Second.", new InvalidDaemonConfigException(new[] { "First", "Second." }).Message);
        // `StopDaemon` is `true` by default but `false` for a missing parent, whose message ends
        // with the parent's name in guillemets.
        Assert.True(new InvalidDaemonConfigException().StopDaemon);
        Assert.False(new NoParentDaemonConfigException("Родитель").StopDaemon);
        Assert.EndsWith("«Родитель»", new NoParentDaemonConfigException("Родитель").Message);
    }

    [Fact]
    public void XmlSerializationHelper_RoundTripsThroughStringAndFile()
    {
        var sample = new Sample { Name = "Демон", Count = 3 };
        // The file name is unique through a GUID, and the file is deleted before the asserts, so a
        // failed assert leaves no file behind.
        var file = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}.xml");

        var fromString = XmlSerializationHelper.DeserializeFromXml<Sample>(XmlSerializationHelper.SerializeToXml(sample));
        XmlSerializationHelper.SerializeToFile(sample, file);
        var fromFile = XmlSerializationHelper.DeserializeFromFile<Sample>(file);
        File.Delete(file);

        Assert.Equal(("Демон", 3), (fromString.Name, fromString.Count));
        Assert.Equal(("Демон", 3), (fromFile.Name, fromFile.Count));
        // UTF-16 little-endian without a byte order mark; the Cyrillic value is expected to appear
        // as is, not escaped.
        Assert.Contains("<Name>Демон</Name>", XmlSerializationHelper.SerializeToXml(sample, new UnicodeEncoding(false, false)));
    }

    [Fact]
    public void PathValidator_RefusesInvalidCharactersAndFileNames()
    {
        Assert.True(PathValidator.IsPathValid("/tmp/daemons/report.xlsx"));
        Assert.True(PathValidator.IsPathValid(Path.GetTempPath()));
        // A pipe in a directory, and a tab or a question mark in the file name, each make the path
        // invalid.
        Assert.False(PathValidator.IsPathValid("/tmp/da|mons/report.xlsx"));
        Assert.False(PathValidator.IsPathValid("/tmp/daemons/re\tport"));
        Assert.False(PathValidator.IsPathValid("/tmp/daemons/report?.xlsx"));
    }

    [Fact]
    public void DelayProperties_GetNextDate_AddsEveryPart()
    {
        // Negative parts subtract. Tracing 2026-01-01 10:00:00: one day gives Jan 2 10:00, minus
        // one hour gives 09:00, plus 90 minutes gives 10:30, and plus 30 seconds gives 10:30:30.
        var delay = new DelayProperties { Seconds = 30, Minutes = 90, Hours = -1, Days = 1 };

        Assert.Equal(new DateTime(2026, 1, 2, 10, 30, 30), delay.GetNextDate(new DateTime(2026, 1, 1, 10, 0, 0)));
        // With no parts and no base date, the result is local now, expected within five seconds
        // before the check.
        Assert.InRange(new DelayProperties().GetNextDate(), DateTime.Now.AddSeconds(-5), DateTime.Now);
    }

    [Fact]
    public void TypeInfoExtension_FillsTheViewModelFromTheRegisteredType()
    {
        // No default configuration type is given, so it stays null. The library name is expected
        // to come from the type's assembly, not from the "Example" argument.
        var info = new TypeInfo(typeof(ScheduleDaemon), "Example", "Демон по расписанию", MultiInstanceType.Cooperative, DaemonKindType.Schedule, DaemonConfigType.UserConfig, BrokerOperationType.Single, jobConfigurationType: typeof(ScheduleJobConfig), flags: "flags", kindObjects: "orders");

        var vm = Assert.Single(new[] { info }.GetViewModel());

        Assert.Equal("Демон по расписанию", vm.Name);
        Assert.Equal(typeof(ScheduleDaemon).FullName, vm.TypeName);
        Assert.Equal(typeof(ScheduleJobConfig).FullName, vm.JobConfigurationTypeName);
        Assert.Null(vm.DefaultConfigurationTypeName);
        Assert.Equal("Briraria.Platform.Daemon.Example", vm.LibraryName);
        Assert.Equal(info.LibrayVersion, vm.LibrayVersion);
        Assert.Equal((MultiInstanceType.Cooperative, DaemonKindType.Schedule, BrokerOperationType.Single, "orders"), (vm.MultiInstance, vm.Kind, vm.BrokerOperationType, vm.KindObjects));
    }
}
