using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using Briraria.Platform.Daemon.Enums;

namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Конфигурация сервиса (каждой задачи)
    /// </summary>
    /// <param name="Name">Имя сервиса</param>
    /// <param name="Type">Тип</param>
    /// <param name="DefaultConfigurationType">Если указан, конфигурация этого типа будет задана при первом запуске, в дальнейшем управляется через пользовательский интерфейс</param>
    /// <param name="JobConfigurationType">Если указан, конфигурация Job (расписания выполнения демона) будет задана при первом запуске и хранится отдельно</param>
    /// <param name="Group">Имя группы, объеденяющей несколько демонов прикладного(серверного) процесса</param>
    /// <param name="MultiInstance">Можно ли запускать несколько экземпляров этого демона на одном сервере</param>
    /// <param name="Kind">Систменый сервис или сервис, который должен быть запущен вручную</param>
    /// <param name="DaemonConfigType">Конфигурация этого Демона редактруется в автоматическом /пользовательском интерфейсе</param>
    /// <param name="Flags">Выполняемые действия: создание задания, создание бизнес-процесса и т.п.</param>
    /// <param name="KindObjects">Объекты обработки: заказ запасы и т.п.</param>
    /// <param name="BrokerOperationType">Бизнес-операция, в которой поддерживается демон</param>
    public struct TypeInfo
    {
        /// <summary>
        /// Name and Group have setters, but a struct is copied on assignment, so changes made to a
        /// copy never reach the original.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Read from the file version of the assembly that contains Type when the struct is
        /// constructed.
        /// </summary>
        public string LibrayVersion { get; }
        /// <summary>
        /// Taken from the assembly file description, not from the assembly name.
        /// </summary>
        public string LibraryName { get; }
        public string Group { get; set; }
        public Type Type { get; }
        public Type DefaultConfigurationType { get; }
        public Type JobConfigurationType { get; }
        public MultiInstanceType MultiInstance { get; }

        public DaemonKindType Kind { get; }

        public DaemonConfigType DaemonConfigType { get; }
        public string Flags { get; }
        public string KindObjects { get; }

        public BrokerOperationType BrokerOperationType { get; }

        /// <summary>
        /// Type must not be null: its assembly location is read below. Calling default(TypeInfo)
        /// bypasses this constructor and leaves both library fields null.
        /// </summary>
        public TypeInfo(Type type, string group, string name, MultiInstanceType multiInstance, DaemonKindType kind, DaemonConfigType configType, BrokerOperationType brokerType, Type defaultConfigurationType = null, Type jobConfigurationType = null, string flags = null, string kindObjects = null)
        {            
            Name = name;
            Type = type;
            DefaultConfigurationType = defaultConfigurationType;
            JobConfigurationType = jobConfigurationType;
            Group = group;
            MultiInstance = multiInstance;
            Kind = kind;
            DaemonConfigType = configType;
            Flags = flags;
            KindObjects = kindObjects;
            BrokerOperationType = brokerType;

            // Reads the file from disk on every construction. An assembly loaded from memory has
            // an empty Location, and reading version info then fails.
            var fvi = FileVersionInfo.GetVersionInfo(type.Assembly.Location);

            LibrayVersion = fvi.FileVersion;
            LibraryName = fvi.FileDescription;
        }

        /// <summary>
        /// Overload for daemons that take no business operations; BrokerOperationType becomes None.
        /// </summary>
        public TypeInfo(Type type, string group, string name, MultiInstanceType multiInstance, DaemonKindType kind, DaemonConfigType configType, Type defaultConfigurationType = null, Type jobConfigurationType = null, string flags = null, string kindObjects = null) : this(type, group, name, multiInstance, kind, configType, BrokerOperationType.None, defaultConfigurationType, jobConfigurationType, flags, kindObjects)
        {
        }
    }
}
