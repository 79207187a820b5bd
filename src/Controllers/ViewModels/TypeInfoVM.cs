/*
 * Flat view model of a registered daemon type. It holds the library name and version, group, class
 * and configuration type names, and the three enums for multi-instance mode, kind and config mode.
 * It carries data only and has no behaviour.
 */
using Briraria.Platform.Daemon.Enums;

namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Модель отображения зарегистрированного типа демона
    /// </summary>
    public class TypeInfoVM
    {
        public string Name { get; set; }
        public string LibrayVersion { get; set; }
        public string LibraryName { get; set; }
        public string Group { get; set; }
        public string TypeName { get; set; }
        public string DefaultConfigurationTypeName { get; set; }
        public string JobConfigurationTypeName { get; set; }
        public MultiInstanceType MultiInstance { get; set; }
        public DaemonKindType Kind { get; set; }
        public DaemonConfigType DaemonConfigType { get; set; }
        public string Flags { get; set; }
        public string KindObjects { get; set; }
        public BrokerOperationType BrokerOperationType { get; set; }
    }
}
