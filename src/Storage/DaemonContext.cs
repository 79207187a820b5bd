/*
 * Maps the daemon and app host tables with EF Core on PostgreSQL. Each entity set is exposed as an
 * interface-typed IQueryable, and new rows are created through matching factory methods, so
 * callers work only with interfaces. OnModelCreating sets primary keys, then wires every
 * relationship by navigation name through one helper, and finally the one-to-one pulse relation.
 * Program also registers this context as IDaemonContext and IDbContext.
 */
using System.Linq;

using Briraria.Platform.Daemon.Storage;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Briraria.Platform.Daemon.Storage
{
    /// <summary>
    /// Контекст демонов на PostgreSQL
    /// </summary>
    public class DaemonContext : DbContext, IDaemonContext
    {
        public DaemonContext(DbContextOptions<DaemonContext> options) : base(options)
        {
        }

        /// <summary>
        /// IQueryable is covariant, so a set of the concrete class can be returned as a queryable
        /// of its interface and still translates to SQL.
        /// </summary>
        public IQueryable<IAppHostInstance> AppHostInstances => Set<AppHostInstance>();
        public IQueryable<IAppHostConfig> AppHostConfigs => Set<AppHostConfig>();
        public IQueryable<IAppHostConfigDaemonType> AppHostConfigDaemonTypes => Set<AppHostConfigDaemonType>();
        public IQueryable<IAppHostVirtual> AppHostsVirtual => Set<AppHostVirtual>();
        public IQueryable<IAppHostAssignedInstance> AppHostAssignedInstances => Set<AppHostAssignedInstance>();
        public IQueryable<IAppHostPulse> AppHostPulses => Set<AppHostPulse>();
        public IQueryable<IDaemonGroup> DaemonGroups => Set<DaemonGroup>();
        public IQueryable<IDaemonType> DaemonTypes => Set<DaemonType>();
        public IQueryable<IDaemonTypeVersion> DaemonTypeVersions => Set<DaemonTypeVersion>();
        public IQueryable<IDaemonInstance> DaemonInstances => Set<DaemonInstance>();
        public IQueryable<IDaemonInstanceBind> DaemonInstanceBinds => Set<DaemonInstanceBind>();

        /// <summary>
        /// The factories return the concrete mapped classes behind their interfaces, so code
        /// outside the storage layer never names an entity class.
        /// </summary>
        public IAppHostInstance CreateAppHostInstance() => new AppHostInstance();
        public IAppHostConfig CreateAppHostConfig() => new AppHostConfig();
        public IAppHostConfigDaemonType CreateAppHostConfigDaemonType() => new AppHostConfigDaemonType();
        public IAppHostVirtual CreateAppHostVirtual() => new AppHostVirtual();
        public IAppHostAssignedInstance CreateAppHostAssignedInstance() => new AppHostAssignedInstance();
        public IAppHostPulse CreateAppHostPulse() => new AppHostPulse();
        public IDaemonGroup CreateDaemonGroup() => new DaemonGroup();
        public IDaemonType CreateDaemonType() => new DaemonType();
        public IDaemonTypeVersion CreateDaemonTypeVersion() => new DaemonTypeVersion();
        public IDaemonInstance CreateDaemonInstance() => new DaemonInstance();
        public IDaemonInstanceBind CreateDaemonInstanceBind() => new DaemonInstanceBind();

        /// <summary>
        /// Every key is set explicitly. Composite keys make a link row unique per pair, for example
        /// one AppHostAssignedInstance per virtual host and host instance.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AppHostInstance>().HasKey(e => e.IsnAppHostInstance);
            modelBuilder.Entity<AppHostVirtual>().HasKey(e => e.IsnAppHostVirtual);
            modelBuilder.Entity<DaemonGroup>().HasKey(e => e.IsnDaemonGroup);
            modelBuilder.Entity<DaemonType>().HasKey(e => e.IsnDaemonType);
            modelBuilder.Entity<DaemonTypeVersion>().HasKey(e => e.IsnDaemonTypeVersion);
            modelBuilder.Entity<DaemonInstance>().HasKey(e => e.IsnDaemonInstance);
            modelBuilder.Entity<AppHostConfig>().HasKey(e => e.IsnAppHostConfig);
            // The pulse shares its configuration's key, so each configuration has at most one
            // pulse row.
            modelBuilder.Entity<AppHostPulse>().HasKey(e => e.IsnAppHostConfig);
            modelBuilder.Entity<AppHostConfigDaemonType>().HasKey(e => new { e.IsnAppHostConfig, e.IsnDaemonTypeVersion });
            modelBuilder.Entity<AppHostAssignedInstance>().HasKey(e => new { e.IsnAppHostVirtual, e.IsnAppHostInstance });
            modelBuilder.Entity<DaemonInstanceBind>().HasKey(e => new { e.IsnDaemonInstance, e.IsnAppHostInstance });

            // Each call makes the first type depend on the second through the named foreign key;
            // the second name is the collection on the principal side.
            Relation<AppHostConfig, AppHostInstance>(modelBuilder, nameof(IAppHostConfig.AppHostInstance), nameof(IAppHostInstance.AppHostConfigs), nameof(IAppHostConfig.IsnAppHostInstance));
            Relation<AppHostConfigDaemonType, AppHostConfig>(modelBuilder, nameof(IAppHostConfigDaemonType.AppHostConfig), nameof(IAppHostConfig.AppHostConfigDaemonTypes), nameof(IAppHostConfigDaemonType.IsnAppHostConfig));
            // A null inverse leaves DaemonTypeVersion without a collection pointing back to its
            // configurations.
            Relation<AppHostConfigDaemonType, DaemonTypeVersion>(modelBuilder, nameof(IAppHostConfigDaemonType.DaemonTypeVersion), null, nameof(IAppHostConfigDaemonType.IsnDaemonTypeVersion));
            Relation<AppHostAssignedInstance, AppHostVirtual>(modelBuilder, nameof(IAppHostAssignedInstance.AppHostVirtual), nameof(IAppHostVirtual.AppHostAssignedInstances), nameof(IAppHostAssignedInstance.IsnAppHostVirtual));
            Relation<AppHostAssignedInstance, AppHostInstance>(modelBuilder, nameof(IAppHostAssignedInstance.AppHostInstance), nameof(IAppHostInstance.AppHostAssignedInstances), nameof(IAppHostAssignedInstance.IsnAppHostInstance));
            Relation<DaemonType, DaemonGroup>(modelBuilder, nameof(IDaemonType.DaemonGroup), nameof(IDaemonGroup.DaemonTypes), nameof(IDaemonType.IsnDaemonGroup));
            Relation<DaemonTypeVersion, DaemonType>(modelBuilder, nameof(IDaemonTypeVersion.DaemonType), nameof(IDaemonType.DaemonTypeVersions), nameof(IDaemonTypeVersion.IsnDaemonType));
            Relation<DaemonInstance, DaemonType>(modelBuilder, nameof(IDaemonInstance.DaemonType), nameof(IDaemonType.DaemonInstances), nameof(IDaemonInstance.IsnDaemonType));
            Relation<DaemonInstance, AppHostVirtual>(modelBuilder, nameof(IDaemonInstance.AppHostVirtual), nameof(IAppHostVirtual.DaemonInstances), nameof(IDaemonInstance.IsnAppHostVirtual));
            // A bind links an instance to a host instance and is keyed by that pair, so an
            // instance has at most one bind per host instance.
            Relation<DaemonInstanceBind, DaemonInstance>(modelBuilder, nameof(IDaemonInstanceBind.DaemonInstance), nameof(IDaemonInstance.DaemonInstanceBinds), nameof(IDaemonInstanceBind.IsnDaemonInstance));
            Relation<DaemonInstanceBind, AppHostInstance>(modelBuilder, nameof(IDaemonInstanceBind.AppHostInstance), nameof(IAppHostInstance.DaemonInstanceBinds), nameof(IDaemonInstanceBind.IsnAppHostInstance));

            // Пульс один на конфигурацию и хранится под её ключом
            modelBuilder.Entity<AppHostPulse>()
                .HasOne(typeof(AppHostConfig), nameof(IAppHostPulse.AppHostConfig))
                .WithOne(nameof(IAppHostConfig.AppHostPulse))
                .HasForeignKey(typeof(AppHostPulse), nameof(IAppHostPulse.IsnAppHostConfig));
        }

        /// <summary>
        /// The principal type is passed as a Type because the navigation properties are typed as
        /// interfaces, not as the mapped classes. IsRequired makes each foreign key mandatory,
        /// which under EF Core conventions also makes deletes cascade to dependents.
        /// </summary>
        private static void Relation<TDependent, TPrincipal>(ModelBuilder modelBuilder, string navigation, string inverse, string foreignKey)
            where TDependent : class
        {
            modelBuilder.Entity<TDependent>()
                .HasOne(typeof(TPrincipal), navigation)
                .WithMany(inverse)
                .HasForeignKey(foreignKey)
                .IsRequired();
        }
    }
}
