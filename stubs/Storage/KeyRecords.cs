// Stand-in for the platform's table-valued key parameters (Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations):
// on PostgreSQL each key list goes to the server as one array parameter per key part and is read back through unnest.
using Microsoft.EntityFrameworkCore;

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations
{
    /// <summary>
    /// One-part key.
    /// </summary>
    public class KeyRecord<T1>
    {
        public KeyRecord()
        {
        }

        public KeyRecord(T1 item1)
        {
            Item1 = item1;
        }

        public T1 Item1 { get; set; }
    }

    /// <summary>
    /// Two-part key.
    /// </summary>
    public class KeyRecord<T1, T2>
    {
        public KeyRecord()
        {
        }

        public KeyRecord(T1 item1, T2 item2)
        {
            Item1 = item1;
            Item2 = item2;
        }

        public T1 Item1 { get; set; }
        public T2 Item2 { get; set; }
    }
}

namespace Briraria.Platform.Storage.EntityFrameworkCore.TvpOperations.Extensions
{
    public static class KeyRecordQueryableExtensions
    {
        /// <summary>
        /// The key records as a query of the context, usable inside another query of it.
        /// </summary>
        public static IQueryable<KeyRecord<T1>> AsQueryable<T1>(this IDbContext context, IEnumerable<KeyRecord<T1>> records)
        {
            var items1 = records.Select(r => r.Item1).ToArray();
            return context.Database.SqlQuery<KeyRecord<T1>>($"SELECT unnest({items1}) AS \"Item1\"");
        }

        public static IQueryable<KeyRecord<T1, T2>> AsQueryable<T1, T2>(this IDbContext context, IEnumerable<KeyRecord<T1, T2>> records)
        {
            var list = records.ToList();
            var items1 = list.Select(r => r.Item1).ToArray();
            var items2 = list.Select(r => r.Item2).ToArray();
            return context.Database.SqlQuery<KeyRecord<T1, T2>>($"SELECT * FROM unnest({items1}, {items2}) AS k(\"Item1\", \"Item2\")");
        }
    }
}
