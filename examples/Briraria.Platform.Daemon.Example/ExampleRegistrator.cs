/*
 * Registers five example daemon types, all in group "Example", and defines each daemon's work. The
 * kind given to each TypeInfo decides its start path: the System and Schedule daemons are started
 * by the host, and the Manual daemons wait for a user. The Child daemon runs only when
 * ParentDaemon calls RunChildDaemon. Each WorkProcessAsync calls CheckCancel first and posts an
 * info message. After that it either waits, runs the child and reads its Result, or throws.
 */
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Example
{
    /// <summary>
    /// Модуль примера: демоны, которые хост загружает из этой сборки
    /// </summary>
    public class ExampleRegistrator : DaemonRegistrator
    {
        /// <summary>
        /// Each entry pairs a daemon class with its group, display name, multi-instance mode, kind
        /// and config mode. Entries are produced lazily, one per enumeration step.
        /// </summary>
        public override IEnumerable<TypeInfo> GetTypeCollection()
        {
            // System kind with Standby mode: the host starts it itself, but only when the binding
            // service agrees, because Standby is not Parallel.
            yield return new TypeInfo(typeof(RepeatingDaemon), "Example", "Повторяющийся демон", MultiInstanceType.Standby, DaemonKindType.System, DaemonConfigType.AutoConfig);
            // Schedule kind: it starts only when its computed next launch time has come.
            // ScheduleJobConfig is passed as its job configuration type.
            yield return new TypeInfo(typeof(ScheduleDaemon), "Example", "Демон по расписанию", MultiInstanceType.Standby, DaemonKindType.Schedule, DaemonConfigType.UserConfig, jobConfigurationType: typeof(ScheduleJobConfig));
            yield return new TypeInfo(typeof(ParentDaemon), "Example", "Ручной демон с дочерним", MultiInstanceType.Parallel, DaemonKindType.Manual, DaemonConfigType.AutoConfig);
            // Child kind: the host creates no default instance for it and never starts it in its
            // own loop.
            yield return new TypeInfo(typeof(ChildDaemon), "Example", "Дочерний демон", MultiInstanceType.Parallel, DaemonKindType.Child, DaemonConfigType.AutoConfig);
            // Manual and Parallel, so the host initializes it but never starts it on its own.
            yield return new TypeInfo(typeof(FailingDaemon), "Example", "Демон с ошибкой", MultiInstanceType.Parallel, DaemonKindType.Manual, DaemonConfigType.AutoConfig);
        }
    }

    /// <summary>
    /// Настройка задания демона по расписанию
    /// </summary>
    public class ScheduleJobConfig : IDaemonScheduleCfg
    {
        public string UseDaemonSchedule { get; init; }
    }

    /// <summary>
    /// Запускается сам и повторяется через две секунды
    /// </summary>
    public class RepeatingDaemon : BaseDaemon
    {
        /// <summary>
        /// Kept per daemon object and incremented before formatting, so the first pass posts
        /// "Итерация 1".
        /// </summary>
        private int _iteration;

        public RepeatingDaemon()
        {
            // Sets a two-second Delay on the base class before any work runs.
            Delay = new DelayProperties { Seconds = 2 };
        }

        protected override async Task WorkProcessAsync()
        {
            CheckCancel();
            MarkInfoMessage($"Итерация {++_iteration}");
            await WaitAsync();
        }
    }

    /// <summary>
    /// Выполняется, когда наступает время по расписанию из его настройки задания
    /// </summary>
    public class ScheduleDaemon : BaseDaemon
    {
        protected override async Task WorkProcessAsync()
        {
            CheckCancel();
            MarkInfoMessage("Выполнено по расписанию");
            await WaitAsync();
        }
    }

    /// <summary>
    /// Запускается вручную и выполняет дочерний демон
    /// </summary>
    public class ParentDaemon : BaseDaemon
    {
        protected override async Task WorkProcessAsync()
        {
            CheckCancel();
            // The lambda sets Text on the child object before the child is initialized and
            // started. The await returns once the child leaves the Initialized, Running and
            // Waiting states.
            var child = await RunChildDaemon<ChildDaemon>(c => c.Text = "от родителя", "Дочерний демон примера");
            MarkInfoMessage($"Дочерний демон вернул: {child.Result}");
        }
    }

    public class ChildDaemon : BaseDaemon
    {
        public string Text { get; set; }

        public string Result { get; private set; }

        protected override Task WorkProcessAsync()
        {
            CheckCancel();
            // With the text set by ParentDaemon, Result becomes "обработано от родителя", which
            // the parent then reads.
            Result = $"обработано {Text}";
            MarkInfoMessage(Result);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Завершается ошибкой
    /// </summary>
    public class FailingDaemon : BaseDaemon
    {
        protected override Task WorkProcessAsync()
        {
            CheckCancel();
            MarkInfoMessage("Начало работы");
            // The message is posted before the throw, so the instance shows a start message
            // followed by the failure.
            throw new InvalidOperationException("Пример ошибки демона");
        }
    }
}
