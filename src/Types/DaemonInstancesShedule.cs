using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Pairs a set of daemon instance GUIDs with one cron schedule, so the same schedule is applied
    /// to every listed instance.
    /// </summary>
    public class DaemonInstancesShedule
    {
        /// <summary>
        /// Список гуидов экземпляров демонов
        /// </summary>
        public IEnumerable<string> InstancesGuids { get; set; }
        
        /// <summary>
        /// Расписание запуска демонов
        /// Формат - https://en.wikipedia.org/wiki/Cron
        /// Задается неявно при изменении настроек. Если задано явно - применяется и не будет меняться после изменения настроек
        /// </summary>
        public string Schedule { get; set; }
    }
}
