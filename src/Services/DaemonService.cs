/*
 * Stores the daemon catalogue, a group-to-type-to-version hierarchy plus instances placed on
 * virtual hosts. Each public method opens its own DI scope, resolves IDaemonContext, performs one
 * lookup or write and disposes the scope, so returned entities are no longer attached to any
 * context. Callers chain the get-or-create methods, because a type needs its group's key and a
 * version or instance needs its type's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Types;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Сервис групп, типов, версий и экземпляров демонов в БД. Каждый вызов работает в своей области DI.
    /// </summary>
    public class DaemonService : IDaemonService
    {
        /// <summary>
        /// A fresh scope is created from this per call, since this singleton cannot hold the scoped
        /// context.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        public DaemonService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<IDaemonGroup> GetOrCreateDaemonGroupAsync(string groupName)
        {
            return await InDaemonContextAsync(async context =>
            {
                // The untracked lookup matches the name exactly; only when nothing matches is a
                // new group inserted and saved.
                var group = await context.DaemonGroups.AsNoTracking().FirstOrDefaultAsync(g => g.Name == groupName);
                if (group == null)
                {
                    // New entities come from the context's factory methods because the context
                    // exposes its sets only as interface-typed queryables.
                    group = context.CreateDaemonGroup();
                    group.Name = groupName;
                    context.Add(group);
                    await context.SaveChangesAsync();
                }
                return group;
            });
        }

        public async Task<IDaemonType> GetOrCreateDaemonTypeAsync(IDaemonGroup daemonGroup, TypeInfo typeInfo)
        {
            return await InDaemonContextAsync(async context =>
            {
                // Types are matched by full class name alone. LibraryName and DaemonName are
                // written only when the row is first created and are not updated later.
                var className = typeInfo.Type.FullName;
                var daemonType = await context.DaemonTypes.AsNoTracking().FirstOrDefaultAsync(t => t.ClassName == className);
                if (daemonType == null)
                {
                    daemonType = context.CreateDaemonType();
                    // .Value throws if the group has no key, so the group must already be saved,
                    // as one returned by GetOrCreateDaemonGroupAsync is.
                    daemonType.IsnDaemonGroup = daemonGroup.IsnDaemonGroup.Value;
                    daemonType.ClassName = className;
                    daemonType.LibraryName = typeInfo.LibraryName;
                    daemonType.DaemonName = typeInfo.Name;
                    context.Add(daemonType);
                    await context.SaveChangesAsync();
                }
                return daemonType;
            });
        }

        public async Task<IDaemonTypeVersion> GetOrCreateDaemonTypeVersionAsync(IDaemonType daemonType, TypeInfo typeInfo)
        {
            return await InDaemonContextAsync(async context =>
            {
                // A version is identified by its type plus library version string. MultiInstance,
                // Kind, Flags and KindObjects of an existing row are left as stored even if
                // typeInfo differs.
                var version = await context.DaemonTypeVersions.AsNoTracking()
                    .FirstOrDefaultAsync(v => v.IsnDaemonType == daemonType.IsnDaemonType && v.LibraryVersion == typeInfo.LibrayVersion);
                if (version == null)
                {
                    version = context.CreateDaemonTypeVersion();
                    version.IsnDaemonType = daemonType.IsnDaemonType.Value;
                    version.LibraryVersion = typeInfo.LibrayVersion;
                    version.MultiInstance = typeInfo.MultiInstance;
                    version.DaemonKind = typeInfo.Kind;
                    version.Flags = typeInfo.Flags;
                    version.KindObjects = typeInfo.KindObjects;
                    context.Add(version);
                    await context.SaveChangesAsync();
                }
                return version;
            });
        }

        public async Task<IDaemonInstance> CreateDaemonInstanceAsync(IDaemonType daemonType, long virtHostId, string id, AllowedType allowedType = AllowedType.Allowed)
        {
            return await InDaemonContextAsync(async context =>
            {
                // No existence check is made, so every call inserts a new instance row, even for a
                // repeated id.
                var instance = context.CreateDaemonInstance();
                instance.IsnDaemonType = daemonType.IsnDaemonType.Value;
                instance.IsnAppHostVirtual = virtHostId;
                instance.DaemonInstanceId = id;
                instance.Allowed = allowedType;
                context.Add(instance);
                await context.SaveChangesAsync();
                return instance;
            });
        }

        public async Task<IEnumerable<IDaemonInstance>> GetDaemonInstanceAsync(IDaemonType daemonType, long virtHostId)
        {
            // DaemonType is included so callers can still read the type after the scope and its
            // context are gone.
            return await InDaemonContextAsync(async context => (IEnumerable<IDaemonInstance>)await context.DaemonInstances.AsNoTracking()
                .Include(i => i.DaemonType)
                .Where(i => i.IsnDaemonType == daemonType.IsnDaemonType && i.IsnAppHostVirtual == virtHostId)
                .ToListAsync());
        }

        public async Task<IEnumerable<IDaemonInstance>> GetAllDaemonInstanceAsync(long virtHostId)
        {
            return await InDaemonContextAsync(async context => (IEnumerable<IDaemonInstance>)await context.DaemonInstances.AsNoTracking()
                .Include(i => i.DaemonType)
                .Where(i => i.IsnAppHostVirtual == virtHostId)
                .ToListAsync());
        }

        public async Task<IDaemonInstance> SetDaemonInstanceHostAsync(long isnDaemonInstance, long isnAppHost)
        {
            return await InDaemonContextAsync(async context =>
            {
                // This query is tracked, so the change to IsnAppHostVirtual is picked up by
                // SaveChangesAsync. FirstAsync throws when no instance has that key.
                var instance = await context.DaemonInstances.FirstAsync(i => i.IsnDaemonInstance == isnDaemonInstance);
                instance.IsnAppHostVirtual = isnAppHost;
                await context.SaveChangesAsync();
                return instance;
            });
        }

        private async Task<T> InDaemonContextAsync<T>(Func<IDaemonContext, Task<T>> action)
        {
            // The scope, and the context in it, is disposed only after the awaited action
            // completes.
            using var scope = _scopeFactory.CreateScope();
            return await action(scope.ServiceProvider.GetRequiredService<IDaemonContext>());
        }
    }
}
