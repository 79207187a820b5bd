using Briraria.Platform.Storage;

using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Интерфейс описывающий сервис
    /// </summary>
    public interface IDaemonInstance: IKeyedEntity
    {
        /// <summary>
        /// Идентификатор сервиса
        /// </summary>
        long? IsnDaemonInstance { get; set; }

        /// <summary>
        /// Идентификатор типа сервиса
        /// </summary>
        long IsnDaemonType { get; set; }

        /// <summary>
        /// Идентификатор виртуального хоста для которого задеплоен сервис
        /// </summary>
        long IsnAppHostVirtual { get; set; }

        /// <summary>
        /// Идентификатор экземпляра сервиса
        /// </summary>
        string DaemonInstanceId { get; set; }

        /// <summary>
        /// Разрешен ли к запуску
        /// </summary>
        AllowedType Allowed { get; set; }

        /// <summary>
        /// Отображаемое имя сервиса
        /// </summary>
        string DisplayName { get; set; }

        /// <summary>
        /// Список привязок экземпляра сервиса к хост-экземплярам
        /// </summary>
        IEnumerable<IDaemonInstanceBind> DaemonInstanceBinds { get; set; }

        /// <summary>
        /// Тип сервиса
        /// </summary>
        IDaemonType DaemonType { get; set; }

        /// <summary>
        /// Виртуальный хост для которого задеплоен сервис
        /// </summary>
        IAppHostVirtual AppHostVirtual { get; set; }

    }
}
