using System.Collections.Generic;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Group of daemon types, matched by name when it is looked up or created.
    /// </summary>
    public interface IDaemonGroup : IKeyedEntity
    {
        long? IsnDaemonGroup { get; set; }

        /// <summary>
        /// Наименование группы демонов
        /// </summary>
        string Name { get; set;}

        /// <summary>
        /// Типы демонов в данной группе
        /// </summary>
        IEnumerable<IDaemonType> DaemonTypes { get; set; }
    }
}
