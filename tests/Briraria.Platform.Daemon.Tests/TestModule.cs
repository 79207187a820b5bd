using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Tests;

/// <summary>
/// The tests' own daemons, beside the example module's.
/// </summary>
public class TestRegistrator : DaemonRegistrator
{
    public override IEnumerable<TypeInfo> GetTypeCollection()
    {
        yield return new TypeInfo(typeof(ConfiguredDaemon), "Tests", "Демон с настройками", MultiInstanceType.Parallel, DaemonKindType.Manual, DaemonConfigType.UserConfig, typeof(DefaultSettings), typeof(JobSettings));
        yield return new TypeInfo(typeof(LongDaemon), "Tests", "Долгий демон", MultiInstanceType.Parallel, DaemonKindType.Manual, DaemonConfigType.AutoConfig);
        yield return new TypeInfo(typeof(TechnologicDaemon), "Tests", "Технологический демон", MultiInstanceType.Parallel, DaemonKindType.Technologic, DaemonConfigType.AutoConfig);
    }
}

public class DefaultSettings
{
    public int Limit { get; set; } = 10;
    public string Schedule { get; set; }
}

public class JobSettings : Interfaces.IDaemonScheduleCfg
{
    public string UseDaemonSchedule { get; init; }
}

/// <summary>
/// Needs its stored settings to be started by a user.
/// </summary>
public class ConfiguredDaemon : BaseDaemon
{
    protected override Task WorkProcessAsync()
    {
        CheckCancel();
        MarkInfoMessage("Готово");
        return Task.CompletedTask;
    }
}

/// <summary>
/// Works until it is stopped.
/// </summary>
public class LongDaemon : BaseDaemon
{
    public int Runs;

    /// <summary>
    /// Ends in Error, not Stopped, once it is stopped.
    /// </summary>
    public bool FailsWhenStopped;

    protected override async Task WorkProcessAsync()
    {
        Runs++;
        while (true)
        {
            if (FailsWhenStopped && CancellationToken.IsCancellationRequested)
            {
                throw new InvalidOperationException("Остановлен с ошибкой");
            }
            CheckCancel();
            await Task.Delay(100);
        }
    }
}

/// <summary>
/// Works until it is stopped, whether the database is open or not.
/// </summary>
public class TechnologicDaemon : LongDaemon
{
}
