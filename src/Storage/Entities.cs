/*
 * Plain entity classes behind the storage interfaces: host instances with their configurations and
 * pulses, virtual hosts with their assigned host instances, and the daemon group, type, version
 * and instance chain with per-host binds. Each class holds its key, foreign keys and navigation
 * properties, and DaemonContext supplies all of the mapping.
 */
using System;
using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Storage
{
    public class AppHostInstance : IAppHostInstance
    {
        /// <summary>
        /// Nullable keys are null on objects made by the factories; DaemonService reads .Value on
        /// saved keys, so it relies on them being filled after save.
        /// </summary>
        public long? IsnAppHostInstance { get; set; }
        public string ComputerName { get; set; }
        public string InstanceName { get; set; }
        public string Note { get; set; }
        /// <summary>
        /// Collections start as empty lists, so a fresh entity can be enumerated without null
        /// checks.
        /// </summary>
        public IEnumerable<IAppHostConfig> AppHostConfigs { get; set; } = new List<IAppHostConfig>();
        public IEnumerable<IAppHostAssignedInstance> AppHostAssignedInstances { get; set; } = new List<IAppHostAssignedInstance>();
        public IEnumerable<IDaemonInstanceBind> DaemonInstanceBinds { get; set; } = new List<IDaemonInstanceBind>();
    }

    public class AppHostConfig : IAppHostConfig
    {
        public long? IsnAppHostConfig { get; set; }
        /// <summary>
        /// Foreign key to the owning host instance. An instance may have several configurations,
        /// and among the running ones the latest CreatedAt supplies its URL.
        /// </summary>
        public long IsnAppHostInstance { get; set; }
        public long BindingPort { get; set; }
        public string BindingType { get; set; }
        public DateTime CreatedAt { get; set; }
        public IEnumerable<IAppHostConfigDaemonType> AppHostConfigDaemonTypes { get; set; } = new List<IAppHostConfigDaemonType>();
        public IAppHostInstance AppHostInstance { get; set; }
        public IAppHostPulse AppHostPulse { get; set; }
    }

    public class AppHostConfigDaemonType : IAppHostConfigDaemonType
    {
        public long? IsnAppHostConfig { get; set; }
        public long IsnDaemonTypeVersion { get; set; }
        public IAppHostConfig AppHostConfig { get; set; }
        public IDaemonTypeVersion DaemonTypeVersion { get; set; }
    }

    public class AppHostVirtual : IAppHostVirtual
    {
        public long? IsnAppHostVirtual { get; set; }
        public string DisplayName { get; set; }
        public long UserId { get; set; }
        public IEnumerable<IDaemonInstance> DaemonInstances { get; set; } = new List<IDaemonInstance>();
        public IEnumerable<IAppHostAssignedInstance> AppHostAssignedInstances { get; set; } = new List<IAppHostAssignedInstance>();
    }

    public class AppHostAssignedInstance : IAppHostAssignedInstance
    {
        /// <summary>
        /// These are both halves of the composite key; the pair links one virtual host to one host
        /// instance.
        /// </summary>
        public long? IsnAppHostVirtual { get; set; }
        public long? IsnAppHostInstance { get; set; }
        public IAppHostVirtual AppHostVirtual { get; set; }
        public IAppHostInstance AppHostInstance { get; set; }
    }

    public class AppHostPulse : IAppHostPulse
    {
        /// <summary>
        /// This is the key and the foreign key at once, tying the pulse to exactly one
        /// configuration.
        /// </summary>
        public long? IsnAppHostConfig { get; set; }
        public DateTime Pulse { get; set; }
        public StatusType Status { get; set; }
        public string Message { get; set; }
        public string RunId { get; set; }
        public IAppHostConfig AppHostConfig { get; set; }
    }

    public class DaemonGroup : IDaemonGroup
    {
        public long? IsnDaemonGroup { get; set; }
        public string Name { get; set; }
        public IEnumerable<IDaemonType> DaemonTypes { get; set; } = new List<IDaemonType>();
    }

    public class DaemonType : IDaemonType
    {
        public long? IsnDaemonType { get; set; }
        public long IsnDaemonGroup { get; set; }
        /// <summary>
        /// The full class name is the lookup key DaemonService uses to find an existing type.
        /// </summary>
        public string ClassName { get; set; }
        public string LibraryName { get; set; }
        public string DaemonName { get; set; }
        public IEnumerable<IDaemonTypeVersion> DaemonTypeVersions { get; set; } = new List<IDaemonTypeVersion>();
        public IEnumerable<IDaemonInstance> DaemonInstances { get; set; } = new List<IDaemonInstance>();
        public IDaemonGroup DaemonGroup { get; set; }
    }

    public class DaemonTypeVersion : IDaemonTypeVersion
    {
        public long? IsnDaemonTypeVersion { get; set; }
        public long IsnDaemonType { get; set; }
        /// <summary>
        /// Together with IsnDaemonType, this is the value DaemonService uses to find an existing
        /// version.
        /// </summary>
        public string LibraryVersion { get; set; }
        public MultiInstanceType MultiInstance { get; set; }
        public string Flags { get; set; }
        public string KindObjects { get; set; }
        public DaemonKindType DaemonKind { get; set; }
        public IDaemonType DaemonType { get; set; }
    }

    public class DaemonInstance : IDaemonInstance
    {
        public long? IsnDaemonInstance { get; set; }
        public long IsnDaemonType { get; set; }
        /// <summary>
        /// Required link to the virtual host the instance runs under; SetDaemonInstanceHostAsync
        /// changes it.
        /// </summary>
        public long IsnAppHostVirtual { get; set; }
        /// <summary>
        /// The identifier is passed in at creation and is not checked for uniqueness on insert.
        /// </summary>
        public string DaemonInstanceId { get; set; }
        public AllowedType Allowed { get; set; }
        public string DisplayName { get; set; }
        public IEnumerable<IDaemonInstanceBind> DaemonInstanceBinds { get; set; } = new List<IDaemonInstanceBind>();
        public IDaemonType DaemonType { get; set; }
        public IAppHostVirtual AppHostVirtual { get; set; }
    }

    public class DaemonInstanceBind : IDaemonInstanceBind
    {
        /// <summary>
        /// These keys are non-nullable, unlike those of the other entities; together they form the
        /// bind's composite key.
        /// </summary>
        public long IsnDaemonInstance { get; set; }
        public long IsnAppHostInstance { get; set; }
        public string TaskId { get; set; }
        public DateTime LastDate { get; set; }
        public IDaemonInstance DaemonInstance { get; set; }
        public IAppHostInstance AppHostInstance { get; set; }
    }
}
