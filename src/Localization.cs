/*
 * Defines the enums for daemon kind, multi-instance mode, allowed state and host status. Each
 * member carries a Display attribute whose Name is a key into Resources, so user interfaces can
 * show a localized label instead of the member name.
 */
using System.ComponentModel.DataAnnotations;

using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Properties;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Members have no explicit numbers, so System is 0 and Schedule is 5. Reordering them shifts
    /// every value after the moved member.
    /// </summary>
    public enum DaemonKindType
    {
        /// <summary>
        /// Because ResourceType is set, DisplayAttribute.GetName returns the string from the
        /// Resources property with this name, not the key itself. nameof keeps the key tied to that
        /// generated property, so a renamed resource fails to compile.
        /// </summary>
        [Display(Name = nameof(Resources.DaemonKindType_System_name), ResourceType = typeof(Resources))]
        System,

        [Display(Name = nameof(Resources.DaemonKindType_Job_name), ResourceType = typeof(Resources))]
        Job,

        [Display(Name = nameof(Resources.DaemonKindType_Manual_name), ResourceType = typeof(Resources))]
        Manual,

        [Display(Name = nameof(Resources.DaemonKindType_Child_name), ResourceType = typeof(Resources))]
        Child,

        [Display(Name = nameof(Resources.DaemonKindType_Technologic_name), ResourceType = typeof(Resources))]
        Technologic,

        [Display(Name = nameof(Resources.DaemonKindType_Schedule_name), ResourceType = typeof(Resources))]
        Schedule
    }

    /// <summary>
    /// Тип запуска дополнительного экземпляра демона
    /// </summary>
    public enum MultiInstanceType
    {
        /// <summary>
        /// Standby is 0, Cooperative 1 and Parallel 2. Inserting or reordering members changes the
        /// numbers that the existing names map to.
        /// </summary>
        [Display(Name = nameof(Resources.MultiInstanceType_Standby_name), ResourceType = typeof(Resources))]
        Standby,

        [Display(Name = nameof(Resources.MultiInstanceType_Cooperative_name), ResourceType = typeof(Resources))]
        Cooperative,
        
        [Display(Name = nameof(Resources.MultiInstanceType_Parallel_name), ResourceType = typeof(Resources))]
        Parallel,
    }
}

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Разрешенность
    /// </summary>
    /// <remarks>Демон может быть разрешен к запуску, если нет - запрещен</remarks>
    public enum AllowedType
    {
        /// <summary>
        /// Disallowed is 0, so a default or unset AllowedType value means the daemon is not allowed
        /// to run.
        /// </summary>
        [Display(Name = nameof(Resources.AllowedType_Disallowed_name), ResourceType = typeof(Resources))]
        Disallowed,

        [Display(Name = nameof(Resources.AllowedType_Allowed_name), ResourceType = typeof(Resources))]
        Allowed
    }

    /// <summary>
    /// Состояние Домена
    /// </summary>
    /// <remarks>Сервер может быть запущен или остановлен и иметь статус для отображения пользователю</remarks>
    public enum StatusType
    {
        /// <summary>
        /// Inactive is 0, so a pulse whose Status is never assigned reads as inactive.
        /// </summary>
        [Display(Name = nameof(Resources.StatusType_Inactive_name), ResourceType = typeof(Resources))]
        Inactive,
        
        [Display(Name = nameof(Resources.StatusType_Active_name), ResourceType = typeof(Resources))]
        Active
    }
}
