using System.Collections.Generic;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Интерфейс описывающий тип сервиса
    /// </summary>
    public interface IDaemonType : IKeyedEntity
    {
        /// <summary>
        /// Идентификатор типа сервиса
        /// </summary>
        long? IsnDaemonType { get; set; }
        /// <summary>
        /// Идентификатор группы типов сервиса
        /// </summary>
        long IsnDaemonGroup { get; set; }
        /// <summary>
        /// Путь до класса
        /// </summary>
        string ClassName { get; set; }
        /// <summary>
        /// Имя библиотеки в которой находится тип
        /// </summary>
        string LibraryName { get; set; }
        /// <summary>
        /// Имя сервиса (будет показываться в списке)
        /// </summary>
        string DaemonName { get; set; }

        /// <summary>
        /// Список версий типа сервиса
        /// </summary>
        IEnumerable<IDaemonTypeVersion> DaemonTypeVersions { get; set; }

        /// <summary>
        /// Список задач сервисов данного типа
        /// </summary>
        IEnumerable<IDaemonInstance> DaemonInstances { get; set; }

        /// <summary>
        /// Ссылка на группу типов
        /// </summary>
        IDaemonGroup DaemonGroup { get; set; }
    }
}
