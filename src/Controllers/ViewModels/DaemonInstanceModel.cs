/*
 * Flat view model that joins one daemon instance with its type, config, state and placement on a
 * host instance and a virtual host. It holds settable properties only, with no logic.
 */
using System;

using Briraria.Platform.Daemon.Enums;

namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Модель отображения экземпляра демона на виртуальном хосте
    /// </summary>
    public class DaemonInstanceModel
    {
        public string GUID { get; set; }
        /// <summary>
        /// A numeric key kept apart from the string GUID.
        /// </summary>
        public long DaemonInstanceIsn { get; set; }
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string TypeName { get; set; }
        public string DefaultConfigTypeName { get; set; }
        public string JobConfigTypeName { get; set; }
        public string Group { get; set; }
        public string ConfigProfile { get; set; }
        public DaemonConfigType DaemonConfigType { get; set; }
        public DaemonKindType DaemonKind { get; set; }
        public MultiInstanceType MultiInstanceType { get; set; }
        public AllowedType DaemonAllowedType { get; set; }
        public DaemonState DaemonState { get; set; }
        public string CurrentMessage { get; set; }
        public string ErrorMessage { get; set; }
        public DateTime CreationDate { get; set; }
        /// <summary>
        /// Both run dates can be null, while CreationDate cannot, so consumers must handle a
        /// missing next or last run.
        /// </summary>
        public DateTime? NextWorkingDate { get; set; }
        public DateTime? LastWorkingDate { get; set; }
        public string HostInstanceName { get; set; }
        public long HostInstanceIsn { get; set; }
        public string HostComputerName { get; set; }
        /// <summary>
        /// Virtual host id and name sit next to the host instance fields, so one record places the
        /// instance on both levels.
        /// </summary>
        public long VirtualHostInstanceId { get; set; }
        public string VirtualHostInstanceName { get; set; }
        public BrokerOperationType BrokerOperationType { get; set; }
        public string KindObjects { get; set; }
    }
}
