/*
 * Tracks which host instance each daemon instance is bound to, in a database table reached through
 * a fresh IDaemonContext per call. The read methods query the binds without a transaction. The
 * write methods run inside InDaemonTransactionAsync, which wraps a transaction and a named
 * database lock in the context's execution strategy. Per-pair writes use a lock key built from the
 * daemon and host ISNs, so a pulse and a removal of the same pair take the same key.
 * HostInstanceIsUnloaded compares bind counts across the active hosts of a virtual host, so a
 * caller can decide whether this host should take more daemons.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briraria.Platform.Daemon.Interfaces.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.DbDateTime;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Briraria.Platform.Storage.Threading;
using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Services
{
    public class DaemonBindingService : IDaemonBindingService
    {
        /// <summary>
        /// Each public method opens its own scope from this factory, so no context outlives a
        /// single call.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        /// <summary>
        /// Supplies the timestamps written to LastDate, so bind times come from this source rather
        /// than the local clock.
        /// </summary>
        private readonly IDbDateTime _dbDateTime;

        public DaemonBindingService(IServiceScopeFactory scopeFactory, IDbDateTime dbDateTime)
        {
            _scopeFactory = scopeFactory;
            _dbDateTime = dbDateTime;
        }

        /// <summary>
        /// Returns false only when some bind ties this daemon to a different host. Example: a
        /// single bind (daemon 5, host 2) gives false for host 3 and true for host 2. A daemon with
        /// no binds gives true.
        /// </summary>
        public async Task<bool> DaemonNeedsLaunch(long isnDaemonInstance, long isnHostInstance)
        {
            bool result = false;
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                var boundToOtherHost = await context.DaemonInstanceBinds.AnyAsync(bind =>
                    bind.IsnDaemonInstance == isnDaemonInstance
                    &&
                    bind.IsnAppHostInstance != isnHostInstance);

                result = !boundToOtherHost;
            });
            return result;
        }

        /// <summary>
        /// True when this host has no bindings yet, or has the fewest among the active hosts of the
        /// virtual host. On a tie, the host with the lowest ISN is the single one that wins.
        /// </summary>
        public async Task<bool> HostInstanceIsUnloaded(long isnHostInstance, long isnHostVirtual)
        {
            bool result = false;
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                // A host counts as active when the pulse of its newest config, ordered by
                // CreatedAt, has Status Active.
                var bindedHostsIsns = await context.AppHostAssignedInstances
                    .Where(assigned => assigned.IsnAppHostVirtual == isnHostVirtual
                        && assigned.AppHostInstance.AppHostConfigs.OrderByDescending(config => config.CreatedAt).FirstOrDefault().AppHostPulse.Status == StatusType.Active)
                    .Select(assigned => assigned.IsnAppHostInstance)
                    .ToListAsync();

                // Only hosts with at least one bind show up here. Sorted ascending, and equal counts
                // by ISN, so the first entry is the least loaded on every host that asks. Example:
                // counts {7:2, 9:5} make host 7 the unloaded one.
                var hostsDaemonBindCounts = await context.DaemonInstanceBinds
                    .Where(bind => bindedHostsIsns.Contains(bind.IsnAppHostInstance))
                    .GroupBy(bind => bind.IsnAppHostInstance)
                    .Select(hostGroup => new { Isn = hostGroup.Key, Count = hostGroup.Count() })
                    .OrderBy(host => host.Count)
                    .ThenBy(host => host.Isn)
                    .ToListAsync();

                // A host missing from the counts has no binds, or is not an active host of this
                // virtual host, and gets true. The Any check also short-circuits, so
                // FirstOrDefault is read only when the list holds an entry.
                result = ! hostsDaemonBindCounts.Any(group => group.Isn == isnHostInstance)
                        || isnHostInstance == hostsDaemonBindCounts.FirstOrDefault().Isn;
            });
            return result;
        }

        /// <summary>
        /// Upserts the bind for this pair. It creates the bind when none exists, then stamps TaskId
        /// with the given GUID and LastDate with the current time, all under the per-pair lock.
        /// </summary>
        public async Task PulseDaemonBinding(long isnDaemonInstance, long isnHostInstance, string GUID)
        {
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                await InDaemonTransactionAsync(context, $"DaemonInstanceBind_IsnDaemonInstance#{isnDaemonInstance}_IsnAppHostInstance#{isnHostInstance}", async (transaction) =>
                {
                    var bind = await context.DaemonInstanceBinds
                    .Where(bind => bind.IsnDaemonInstance == isnDaemonInstance && bind.IsnAppHostInstance == isnHostInstance)
                    .FirstOrDefaultAsync();

                    if (bind == null)
                    {
                        bind = context.CreateDaemonInstanceBind();
                        bind.IsnAppHostInstance = isnHostInstance;
                        bind.IsnDaemonInstance = isnDaemonInstance;
                        context.Add(bind);
                    }
                    bind.TaskId = GUID;
                    // The time is fetched inside the transaction, after the lock is held, so the
                    // stored value follows the locked read.
                    bind.LastDate = await _dbDateTime.UtcNowAsync();
                    await context.SaveChangesAsync();
                });
            });
        }

        /// <summary>
        /// Removing a pair that has no bind is a no-op, and SaveChangesAsync is skipped.
        /// </summary>
        public async Task RemoveDaemonBinding(long isnDaemonInstance, long isnHostInstance)
        {
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                await InDaemonTransactionAsync(context, $"DaemonInstanceBind_IsnDaemonInstance#{isnDaemonInstance}_IsnAppHostInstance#{isnHostInstance}", async (transaction) =>
                {
                    var bind = await context.DaemonInstanceBinds
                    .Where(bind => bind.IsnDaemonInstance == isnDaemonInstance && bind.IsnAppHostInstance == isnHostInstance)
                    .FirstOrDefaultAsync();

                    if (bind != null)
                    {
                        context.Remove(bind);
                        await context.SaveChangesAsync();
                    }
                });
            });
        }

        /// <summary>
        /// ExecuteDeleteAsync issues a set-based delete straight to the database, bypassing the
        /// change tracker, so no SaveChangesAsync follows. Its lock key is shared by all hosts, not
        /// per pair.
        /// </summary>
        public async Task RemoveAllHostBindings(long isnHostInstance)
        {
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                await InDaemonTransactionAsync(context, "DaemonInstanceBind_AllBinds", async (transaction) =>
                {
                    await context.DaemonInstanceBinds
                    .Where(bind => bind.IsnAppHostInstance == isnHostInstance)
                    .ExecuteDeleteAsync();

                });
            });
        }

        /// <summary>
        /// Returns an empty sequence when the host has no binds.
        /// </summary>
        public async Task<IEnumerable<IDaemonInstanceBind>> GetAllHostBinds(long isnHostInstance)
        {
            IEnumerable<IDaemonInstanceBind> result = Enumerable.Empty<IDaemonInstanceBind>();
            await InDaemonContextAsync(async (IDaemonContext context) =>
            {
                // ToListAsync materializes the binds before the scope and its context are
                // disposed. AsNoTracking keeps them detached from that context.
                result = await context.DaemonInstanceBinds
                .AsNoTracking()
                .Where(bind => bind.IsnAppHostInstance == isnHostInstance)
                .ToListAsync();
            });
            return result;
        }

        /// <summary>
        /// Resolves IDaemonContext from a new DI scope and disposes the scope once the action's
        /// task completes.
        /// </summary>
        private async Task InDaemonContextAsync(Func<IDaemonContext, Task> action)
        {
            using var scope = _scopeFactory.CreateScope();
            var context = scope.ServiceProvider.GetRequiredService<IDaemonContext>();
            await action(context);
        }

        /// <summary>
        /// The execution strategy runs the whole delegate, so a retry begins a new transaction,
        /// takes the lock again and reruns the action.
        /// </summary>
        private async Task InDaemonTransactionAsync(IDaemonContext context, string dbLockKey, Func<IDbContextTransaction, Task> action)
        {
            await context.Database.CreateExecutionStrategy().ExecuteAsync(async () =>
            {
                await using var transaction = await context.Database.BeginTransactionAsync();
                // for daemon, we work with different tables
                // in different host instances. So we need DB lock.
                await DbLock.GetAsync(context.Database, dbLockKey, default, 60);
                try
                {
                    await action(transaction);
                    await transaction.CommitAsync();
                }
                catch
                {
                    // Rollback runs before the exception propagates. The execution strategy may
                    // then retry, so the entities the action tracked are dropped with it: a replay
                    // starts from the database alone.
                    await transaction.RollbackAsync();
                    context.ChangeTracker.Clear();
                    throw;
                }
            });
        }
    }
}
