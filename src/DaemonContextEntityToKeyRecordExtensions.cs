/*
 * Maps the daemon platform's entity interfaces to KeyRecord values that hold their primary key
 * columns, with one GetPrimaryKeyRecord extension overload per entity type. Most overloads read
 * the entity's nullable identifiers and return null if any checked one is unset. Otherwise they
 * wrap the values in a one- or two-part KeyRecord, in a fixed column order. Callers must therefore
 * handle a null record for entities whose identifiers are not filled in.
 */
using Briraria.Platform.Metadata.Attributes;
using Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations;

namespace Briraria.Platform.Daemon
{
    [StaticAttribute]
    [SharedAttribute]
    public static class DaemonContextEntityToKeyRecordExtensions
    {
        #region methods

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostInstance appHostInstance)
        {
            // HasValue is tested first because reading Value on an empty nullable throws
            // InvalidOperationException, so an unset identifier yields null instead of an
            // exception.
            if (!appHostInstance.IsnAppHostInstance.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(appHostInstance.IsnAppHostInstance.Value);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostConfig appHostConfig)
        {
            if (!appHostConfig.IsnAppHostConfig.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(appHostConfig.IsnAppHostConfig.Value);
        }

        /// <summary>
        /// Composite key in the order config identifier, then daemon type version; only the config
        /// identifier is checked, and the version is passed without a HasValue check. Example:
        /// config 5 with version 12 gives KeyRecord(5, 12).
        /// </summary>
        public static KeyRecord<long, long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostConfigDaemonType appHostConfigDaemonType)
        {
            if (!appHostConfigDaemonType.IsnAppHostConfig.HasValue)
            {
                return null;
            }

            return new KeyRecord<long, long>(appHostConfigDaemonType.IsnAppHostConfig.Value, appHostConfigDaemonType.IsnDaemonTypeVersion);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostVirtual appHostVirtual)
        {
            if (!appHostVirtual.IsnAppHostVirtual.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(appHostVirtual.IsnAppHostVirtual.Value);
        }

        /// <summary>
        /// Both parts must be present, so a missing virtual host or instance identifier returns
        /// null rather than a half-filled key; the order is virtual host first, instance second.
        /// </summary>
        public static KeyRecord<long, long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostAssignedInstance appHostAssignedInstance)
        {
            if (!appHostAssignedInstance.IsnAppHostVirtual.HasValue || !appHostAssignedInstance.IsnAppHostInstance.HasValue)
            {
                return null;
            }

            return new KeyRecord<long, long>(appHostAssignedInstance.IsnAppHostVirtual.Value, appHostAssignedInstance.IsnAppHostInstance.Value);
        }

        /// <summary>
        /// The pulse is keyed by its config identifier rather than an identifier of its own, so for
        /// the same value it yields a record equal in content to the config overload's.
        /// </summary>
        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IAppHostPulse appHostPulse)
        {
            if (!appHostPulse.IsnAppHostConfig.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(appHostPulse.IsnAppHostConfig.Value);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IDaemonGroup daemonGroup)
        {
            if (!daemonGroup.IsnDaemonGroup.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(daemonGroup.IsnDaemonGroup.Value);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IDaemonType daemonType)
        {
            if (!daemonType.IsnDaemonType.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(daemonType.IsnDaemonType.Value);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IDaemonTypeVersion daemonTypeVersion)
        {
            if (!daemonTypeVersion.IsnDaemonTypeVersion.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(daemonTypeVersion.IsnDaemonTypeVersion.Value);
        }

        public static KeyRecord<long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IDaemonInstance daemonInstance)
        {
            if (!daemonInstance.IsnDaemonInstance.HasValue)
            {
                return null;
            }

            return new KeyRecord<long>(daemonInstance.IsnDaemonInstance.Value);
        }

        /// <summary>
        /// This overload has no null branch: instance identifier first, app host instance second,
        /// both taken as they are.
        /// </summary>
        public static KeyRecord<long, long> GetPrimaryKeyRecord(this Briraria.Platform.Daemon.IDaemonInstanceBind daemonInstanceBind)
        {
            return new KeyRecord<long, long>(daemonInstanceBind.IsnDaemonInstance, daemonInstanceBind.IsnAppHostInstance);
        }
        #endregion
    }
}
