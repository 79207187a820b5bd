using System.Threading;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Interfaces
{
    /// <summary>
    /// Этот интерфейс должен реализовывать демон для корректного выполнения
    /// </summary>
    public interface IDaemon
    {
        /// <summary>
        /// Returns the daemon's current metric; subclasses may return an extended form such as
        /// EventMetric.
        /// </summary>
        DaemonMetric GetMetric();

        /// <summary>
        /// Старт работы демона
        /// </summary>
        /// <param name="cancellationToken">Токен прерывания для <see cref="System.Threading.Thread"/></param>
        Task StartDaemonAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Корректная остановка демона
        /// </summary>
        Task StopDaemonAsync();

        /// <summary>
        /// Принудительная остановка демона
        /// </summary>
        Task TerminateDaemonAsync();

        /// <summary>
        /// Запуск демона
        /// </summary>
        Task RunNowDaemonAsync();


        /// <summary>
        /// Начальная инициализация
        /// </summary>
        Task InitializeInstanceAsync(DaemonInstanceInfo daemonInstanceInfo);

        /// <summary>
        /// Set the time last start run
        /// </summary>
        Task SetScheduleNextLaunchTimeAsync(string cronSchedule = null);
    }
}
