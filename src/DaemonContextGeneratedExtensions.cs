/*
 * Builds deferred queries over the daemon context's entity sets, filtered either by sets of long
 * key records or by keys read from entities already in hand. Each method named with By passes its
 * records through context.AsQueryable and keeps the rows whose key column equals some record's
 * Item1, or both Item1 and Item2 on the same row for two-part records. Each method ending in Of
 * reads one key from every given entity, wraps it in a KeyRecord<long> and hands the sequence to
 * the matching By method, so the Of methods do no filtering of their own. Nothing runs against the
 * store until a caller enumerates or otherwise executes the returned IQueryable.
 */
using System.Collections.Generic;
using System.Linq;
using Briraria.Platform.Metadata.Attributes;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Holds only extension methods on IDaemonContext and no fields, so each result depends only on
    /// the context and arguments given and calls may come in any order.
    /// </summary>
    [Shared]
    [Static]
    public static class DaemonContextGeneratedExtensions
    {
        
        /// <summary>
        /// Matches AppHostInstances on IsnAppHostInstance. Because the filter is a Where with Any,
        /// each row appears at most once however many records carry its key: records 5, 5 and 7
        /// return the rows whose IsnAppHostInstance is 5 or 7, once each. An empty record sequence
        /// makes Any false for every row, so the result is empty rather than the whole set.
        /// </summary>
        public static IQueryable<IAppHostInstance> AppHostInstance_Queryable_By_IsnAppHostInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostInstancePkRecords)
        {
            // The records go through context.AsQueryable so that the Any inside the Where sees
            // them as a queryable of the same context rather than a plain sequence; only k.Item1
            // is compared.
            var pksAsQueryable = context.AsQueryable(appHostInstancePkRecords);
            return context.AppHostInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1));
        }
        
        /// <summary>
        /// Returns AppHostConfigs whose IsnAppHostInstance is among the given keys; the same
        /// records fed to AppHostInstance_Queryable_By_IsnAppHostInstance select the instances
        /// those configs point at.
        /// </summary>
        public static IQueryable<IAppHostConfig> AppHostConfig_Queryable_By_IsnAppHostInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostInstancePkRecords);
            return context.AppHostConfigs
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1));
        }
        
        /// <summary>
        /// Collects the IsnAppHostInstance of each parent, drops parents whose value is null, and
        /// returns the matching configs. If parents is empty or every key is null, the key sequence
        /// is empty and the query returns no rows.
        /// </summary>
        public static IQueryable<IAppHostConfig> AppHostConfigs_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostInstance> parents)
        {
            // The null check has to come before the Select, because .Value on a null long? throws;
            // the ! only silences the nullability warning and leans on this filter.
            var entityPks = (from entity in parents
                            where entity.IsnAppHostInstance != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance!.Value));
            // These lines do not read parents themselves; it is enumerated only when entityPks is
            // consumed further down the call.
            return context.AppHostConfig_Queryable_By_IsnAppHostInstance(entityPks);
        }
        
        /// <summary>
        /// Filters AppHostAssignedInstances on IsnAppHostInstance alone; the two-part lookup
        /// further down pins both IsnAppHostInstance and IsnAppHostVirtual.
        /// </summary>
        public static IQueryable<IAppHostAssignedInstance> AppHostAssignedInstance_Queryable_By_IsnAppHostInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostInstancePkRecords);
            return context.AppHostAssignedInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1));
        }
        
        /// <summary>
        /// Null-keyed parents are skipped and the rest become KeyRecord&lt;long&gt; values matched
        /// against each assigned instance's IsnAppHostInstance.
        /// </summary>
        public static IQueryable<IAppHostAssignedInstance> AppHostAssignedInstances_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostInstance> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostInstance != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance!.Value));
            return context.AppHostAssignedInstance_Queryable_By_IsnAppHostInstance(entityPks);
        }
        
        /// <summary>
        /// Returns DaemonInstanceBinds tied to any of the given IsnAppHostInstance keys, each bind
        /// once even when keys repeat.
        /// </summary>
        public static IQueryable<IDaemonInstanceBind> DaemonInstanceBind_Queryable_By_IsnAppHostInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostInstancePkRecords);
            return context.DaemonInstanceBinds
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1));
        }
        
        /// <summary>
        /// Chosen when the argument's element type is IAppHostInstance; the
        /// DaemonInstanceBinds_Queryable_Of that takes IDaemonInstance parents filters on
        /// IsnDaemonInstance instead.
        /// </summary>
        public static IQueryable<IDaemonInstanceBind> DaemonInstanceBinds_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostInstance> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostInstance != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance!.Value));
            return context.DaemonInstanceBind_Queryable_By_IsnAppHostInstance(entityPks);
        }
        
        /// <summary>
        /// Looks up AppHostConfigs by IsnAppHostConfig; each Of method that ends on configs funnels
        /// into it.
        /// </summary>
        public static IQueryable<IAppHostConfig> AppHostConfig_Queryable_By_IsnAppHostConfig(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostConfigPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostConfigPkRecords);
            return context.AppHostConfigs
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostConfig == k.Item1));
        }
        
        /// <summary>
        /// Walks from configs to their instance. IsnAppHostInstance is read without a null check,
        /// so each parent adds exactly one key; several configs sharing one instance add repeated
        /// keys, which the Any filter collapses so that instance comes back once.
        /// </summary>
        public static IQueryable<IAppHostInstance> AppHostInstance_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostConfig> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance));
            return context.AppHostInstance_Queryable_By_IsnAppHostInstance(entityPks);
        }
        
        /// <summary>
        /// Returns AppHostConfigDaemonTypes whose IsnAppHostConfig matches; rows for different
        /// daemon type versions under one config all match the same key.
        /// </summary>
        public static IQueryable<IAppHostConfigDaemonType> AppHostConfigDaemonType_Queryable_By_IsnAppHostConfig(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostConfigPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostConfigPkRecords);
            return context.AppHostConfigDaemonTypes
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostConfig == k.Item1));
        }
        
        /// <summary>
        /// Configs with a null IsnAppHostConfig are skipped, so they add no rows instead of
        /// throwing on .Value.
        /// </summary>
        public static IQueryable<IAppHostConfigDaemonType> AppHostConfigDaemonTypes_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostConfig> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostConfig != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostConfig!.Value));
            return context.AppHostConfigDaemonType_Queryable_By_IsnAppHostConfig(entityPks);
        }
        
        /// <summary>
        /// Keys are compared with each pulse's IsnAppHostConfig, so the records must hold config
        /// keys whatever the parameter is called; AppHostPulse_Queryable_Of supplies exactly those.
        /// </summary>
        public static IQueryable<IAppHostPulse> AppHostPulse_Queryable_By_IsnAppHostConfig(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostPulsePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostPulsePkRecords);
            return context.AppHostPulses
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostConfig == k.Item1));
        }
        
        /// <summary>
        /// Returns the pulses of the given configs, skipping configs whose IsnAppHostConfig is
        /// null.
        /// </summary>
        public static IQueryable<IAppHostPulse> AppHostPulse_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostConfig> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostConfig != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostConfig!.Value));
            return context.AppHostPulse_Queryable_By_IsnAppHostConfig(entityPks);
        }
        
        /// <summary>
        /// Both parts of a record must match on the same row: records (1,10) and (2,20) return rows
        /// (1,10) and (2,20) but not (1,20), which matching each column against its own key list
        /// would also include.
        /// </summary>
        public static IQueryable<IAppHostConfigDaemonType> AppHostConfigDaemonType_Queryable_By_IsnAppHostConfigAndIsnDaemonTypeVersion(this IDaemonContext context, IEnumerable<KeyRecord<long,long>> appHostConfigDaemonTypePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostConfigDaemonTypePkRecords);
            return context.AppHostConfigDaemonTypes
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostConfig == k.Item1 && c.IsnDaemonTypeVersion == k.Item2));
        }
        
        /// <summary>
        /// Maps config daemon types back to their config by IsnAppHostConfig, dropping null keys;
        /// several rows under one config collapse to a single config.
        /// </summary>
        public static IQueryable<IAppHostConfig> AppHostConfig_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostConfigDaemonType> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostConfig != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostConfig!.Value));
            return context.AppHostConfig_Queryable_By_IsnAppHostConfig(entityPks);
        }
        
        /// <summary>
        /// Looks up DaemonTypeVersions by IsnDaemonTypeVersion.
        /// </summary>
        public static IQueryable<IDaemonTypeVersion> DaemonTypeVersion_Queryable_By_IsnDaemonTypeVersion(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonTypeVersionPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonTypeVersionPkRecords);
            return context.DaemonTypeVersions
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonTypeVersion == k.Item1));
        }
        
        /// <summary>
        /// IsnDaemonTypeVersion is read without a null check, so each parent adds one key; a
        /// version referenced by several parents is returned once.
        /// </summary>
        public static IQueryable<IDaemonTypeVersion> DaemonTypeVersion_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostConfigDaemonType> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonTypeVersion));
            return context.DaemonTypeVersion_Queryable_By_IsnDaemonTypeVersion(entityPks);
        }
        
        /// <summary>
        /// Looks up rows of context.AppHostsVirtual by IsnAppHostVirtual; the set's property puts
        /// the words in a different order than the entity type, so a search for AppHostVirtuals
        /// will not find it.
        /// </summary>
        public static IQueryable<IAppHostVirtual> AppHostVirtual_Queryable_By_IsnAppHostVirtual(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostVirtualPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostVirtualPkRecords);
            return context.AppHostsVirtual
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostVirtual == k.Item1));
        }
        
        /// <summary>
        /// Returns DaemonInstances whose IsnAppHostVirtual is among the given keys.
        /// </summary>
        public static IQueryable<IDaemonInstance> DaemonInstance_Queryable_By_IsnAppHostVirtual(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostVirtualPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostVirtualPkRecords);
            return context.DaemonInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostVirtual == k.Item1));
        }
        
        /// <summary>
        /// Overload for IAppHostVirtual parents; the one taking IDaemonType parents filters on
        /// IsnDaemonType, so the argument's element type decides which column is used.
        /// </summary>
        public static IQueryable<IDaemonInstance> DaemonInstances_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostVirtual> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostVirtual != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostVirtual!.Value));
            return context.DaemonInstance_Queryable_By_IsnAppHostVirtual(entityPks);
        }
        
        /// <summary>
        /// Returns AppHostAssignedInstances linked to any of the given keys through
        /// IsnAppHostVirtual.
        /// </summary>
        public static IQueryable<IAppHostAssignedInstance> AppHostAssignedInstance_Queryable_By_IsnAppHostVirtual(this IDaemonContext context, IEnumerable<KeyRecord<long>> appHostVirtualPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostVirtualPkRecords);
            return context.AppHostAssignedInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostVirtual == k.Item1));
        }
        
        /// <summary>
        /// Null IsnAppHostVirtual values are dropped before the keys reach the lookup.
        /// </summary>
        public static IQueryable<IAppHostAssignedInstance> AppHostAssignedInstances_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostVirtual> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostVirtual != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostVirtual!.Value));
            return context.AppHostAssignedInstance_Queryable_By_IsnAppHostVirtual(entityPks);
        }
        
        /// <summary>
        /// Item1 is compared to IsnAppHostInstance and Item2 to IsnAppHostVirtual, so records must
        /// be built in that order; swapping the parts matches different rows or none.
        /// </summary>
        public static IQueryable<IAppHostAssignedInstance> AppHostAssignedInstance_Queryable_By_IsnAppHostInstanceAndIsnAppHostVirtual(this IDaemonContext context, IEnumerable<KeyRecord<long,long>> appHostAssignedInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(appHostAssignedInstancePkRecords);
            return context.AppHostAssignedInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1 && c.IsnAppHostVirtual == k.Item2));
        }
        
        /// <summary>
        /// Maps assigned instances to their virtual hosts, skipping null keys; many assignments on
        /// one virtual host return it once.
        /// </summary>
        public static IQueryable<IAppHostVirtual> AppHostVirtual_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostAssignedInstance> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostVirtual != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostVirtual!.Value));
            return context.AppHostVirtual_Queryable_By_IsnAppHostVirtual(entityPks);
        }
        
        /// <summary>
        /// Maps the same assignments to the instance side through IsnAppHostInstance, again
        /// skipping null keys.
        /// </summary>
        public static IQueryable<IAppHostInstance> AppHostInstance_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostAssignedInstance> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostInstance != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance!.Value));
            return context.AppHostInstance_Queryable_By_IsnAppHostInstance(entityPks);
        }
        
        /// <summary>
        /// Maps pulses to their configs; pulses with a null IsnAppHostConfig are dropped, and
        /// several pulses of one config collapse to one row.
        /// </summary>
        public static IQueryable<IAppHostConfig> AppHostConfig_Queryable_Of(this IDaemonContext context, IEnumerable<IAppHostPulse> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnAppHostConfig != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostConfig!.Value));
            return context.AppHostConfig_Queryable_By_IsnAppHostConfig(entityPks);
        }
        
        /// <summary>
        /// Looks up DaemonGroups by IsnDaemonGroup.
        /// </summary>
        public static IQueryable<IDaemonGroup> DaemonGroup_Queryable_By_IsnDaemonGroup(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonGroupPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonGroupPkRecords);
            return context.DaemonGroups
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonGroup == k.Item1));
        }
        
        /// <summary>
        /// Returns DaemonTypes whose IsnDaemonGroup is among the given keys.
        /// </summary>
        public static IQueryable<IDaemonType> DaemonType_Queryable_By_IsnDaemonGroup(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonGroupPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonGroupPkRecords);
            return context.DaemonTypes
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonGroup == k.Item1));
        }
        
        /// <summary>
        /// Groups with a null IsnDaemonGroup add no key, so they add no types.
        /// </summary>
        public static IQueryable<IDaemonType> DaemonTypes_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonGroup> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnDaemonGroup != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonGroup!.Value));
            return context.DaemonType_Queryable_By_IsnDaemonGroup(entityPks);
        }
        
        /// <summary>
        /// Looks up DaemonTypes by IsnDaemonType; both DaemonType_Queryable_Of overloads, for
        /// version and for instance parents, end here.
        /// </summary>
        public static IQueryable<IDaemonType> DaemonType_Queryable_By_IsnDaemonType(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonTypePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonTypePkRecords);
            return context.DaemonTypes
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonType == k.Item1));
        }
        
        /// <summary>
        /// IsnDaemonGroup is read without a null check, one key per type; types sharing a group
        /// return that group once.
        /// </summary>
        public static IQueryable<IDaemonGroup> DaemonGroup_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonType> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonGroup));
            return context.DaemonGroup_Queryable_By_IsnDaemonGroup(entityPks);
        }
        
        /// <summary>
        /// Returns DaemonTypeVersions whose IsnDaemonType is among the given keys.
        /// </summary>
        public static IQueryable<IDaemonTypeVersion> DaemonTypeVersion_Queryable_By_IsnDaemonType(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonTypePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonTypePkRecords);
            return context.DaemonTypeVersions
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonType == k.Item1));
        }
        
        /// <summary>
        /// Types with a null IsnDaemonType are skipped before their versions are looked up.
        /// </summary>
        public static IQueryable<IDaemonTypeVersion> DaemonTypeVersions_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonType> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnDaemonType != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonType!.Value));
            return context.DaemonTypeVersion_Queryable_By_IsnDaemonType(entityPks);
        }
        
        /// <summary>
        /// Returns DaemonInstances whose IsnDaemonType is among the given keys.
        /// </summary>
        public static IQueryable<IDaemonInstance> DaemonInstance_Queryable_By_IsnDaemonType(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonTypePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonTypePkRecords);
            return context.DaemonInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonType == k.Item1));
        }
        
        public static IQueryable<IDaemonInstance> DaemonInstances_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonType> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnDaemonType != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonType!.Value));
            return context.DaemonInstance_Queryable_By_IsnDaemonType(entityPks);
        }
        
        /// <summary>
        /// Maps versions to their daemon type without a null check; a type with several listed
        /// versions comes back once.
        /// </summary>
        public static IQueryable<IDaemonType> DaemonType_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonTypeVersion> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonType));
            return context.DaemonType_Queryable_By_IsnDaemonType(entityPks);
        }
        
        /// <summary>
        /// Looks up DaemonInstances by IsnDaemonInstance.
        /// </summary>
        public static IQueryable<IDaemonInstance> DaemonInstance_Queryable_By_IsnDaemonInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonInstancePkRecords);
            return context.DaemonInstances
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonInstance == k.Item1));
        }
        
        /// <summary>
        /// Maps instances to their daemon type, one key per instance, with no null check.
        /// </summary>
        public static IQueryable<IDaemonType> DaemonType_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonInstance> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonType));
            return context.DaemonType_Queryable_By_IsnDaemonType(entityPks);
        }
        
        /// <summary>
        /// Maps instances to their virtual host through IsnAppHostVirtual, read here without a null
        /// check, unlike the AppHostVirtual_Queryable_Of for assigned instances, which filters
        /// nulls first.
        /// </summary>
        public static IQueryable<IAppHostVirtual> AppHostVirtual_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonInstance> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostVirtual));
            return context.AppHostVirtual_Queryable_By_IsnAppHostVirtual(entityPks);
        }
        
        /// <summary>
        /// Returns DaemonInstanceBinds whose IsnDaemonInstance is among the given keys.
        /// </summary>
        public static IQueryable<IDaemonInstanceBind> DaemonInstanceBind_Queryable_By_IsnDaemonInstance(this IDaemonContext context, IEnumerable<KeyRecord<long>> daemonInstancePkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonInstancePkRecords);
            return context.DaemonInstanceBinds
                    .Where(c => pksAsQueryable.Any(k => c.IsnDaemonInstance == k.Item1));
        }
        
        /// <summary>
        /// Instances with a null IsnDaemonInstance are skipped, so they add no binds.
        /// </summary>
        public static IQueryable<IDaemonInstanceBind> DaemonInstanceBinds_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonInstance> parents)
        {
            var entityPks = (from entity in parents
                            where entity.IsnDaemonInstance != null
                            select entity)
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonInstance!.Value));
            return context.DaemonInstanceBind_Queryable_By_IsnDaemonInstance(entityPks);
        }
        
        /// <summary>
        /// Item1 goes to IsnAppHostInstance and Item2 to IsnDaemonInstance, and both must match on
        /// one bind row.
        /// </summary>
        public static IQueryable<IDaemonInstanceBind> DaemonInstanceBind_Queryable_By_IsnAppHostInstanceAndIsnDaemonInstance(this IDaemonContext context, IEnumerable<KeyRecord<long,long>> daemonInstanceBindPkRecords)
        {
            var pksAsQueryable = context.AsQueryable(daemonInstanceBindPkRecords);
            return context.DaemonInstanceBinds
                    .Where(c => pksAsQueryable.Any(k => c.IsnAppHostInstance == k.Item1 && c.IsnDaemonInstance == k.Item2));
        }
        
        /// <summary>
        /// Maps binds to their daemon instance; the key is read without a null check, and binds
        /// sharing an instance return it once.
        /// </summary>
        public static IQueryable<IDaemonInstance> DaemonInstance_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonInstanceBind> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnDaemonInstance));
            return context.DaemonInstance_Queryable_By_IsnDaemonInstance(entityPks);
        }
        
        /// <summary>
        /// Maps binds to their app host instance; together with DaemonInstanceBinds_Queryable_Of
        /// for instances, this crosses the bind set in either direction.
        /// </summary>
        public static IQueryable<IAppHostInstance> AppHostInstance_Queryable_Of(this IDaemonContext context, IEnumerable<IDaemonInstanceBind> parents)
        {
            var entityPks = parents
                            .Select(entity => new KeyRecord<long>(entity.IsnAppHostInstance));
            return context.AppHostInstance_Queryable_By_IsnAppHostInstance(entityPks);
        }
    }
}
