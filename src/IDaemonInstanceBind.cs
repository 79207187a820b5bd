using Briraria.Platform.Storage;

using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Records which host instance runs a daemon instance; LastDate is refreshed by each binding
    /// pulse.
    /// </summary>
    public interface IDaemonInstanceBind : IKeyedEntity
    {
        /// <summary>
        /// Идентификатор экземпляра сервиса
        /// </summary>
        long IsnDaemonInstance { get; set; }

        /// <summary>
        /// Идентификатор хост-экземпляра
        /// </summary>
        long IsnAppHostInstance { get; set; }

        /// <summary>
        /// Идентификатор запущенного задания
        /// </summary>
        string TaskId { get; set; }

        /// <summary>
        /// Дата последней привязки
        /// </summary>
        DateTime LastDate { get; set; }


        /// <summary>
        /// Navigation properties that match IsnDaemonInstance and IsnAppHostInstance above.
        /// </summary>
        IDaemonInstance DaemonInstance { get; set; }
        IAppHostInstance AppHostInstance { get; set; }
    }
}
