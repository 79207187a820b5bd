// Stand-in for the platform's database lock (Briraria.Platform.Storage.Threading): a PostgreSQL advisory lock
// held until the current transaction ends.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Storage.Threading
{
    public static class DbLock
    {
        /// <summary>
        /// Tries to take the lock named by the key until the timeout runs out; true when it is taken.
        /// </summary>
        public static async Task<bool> GetAsync(DatabaseFacade database, string key, CancellationToken cancellationToken = default, int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (true)
            {
                var taken = await database
                    .SqlQuery<bool>($"SELECT pg_try_advisory_xact_lock(hashtext({key})) AS \"Value\"")
                    .ToListAsync(cancellationToken);
                if (taken[0])
                {
                    return true;
                }
                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }
                await Task.Delay(100, cancellationToken);
            }
        }
    }
}
