// Stand-in for the platform's settings store (Briraria.Platform.AppSettings): a settings object is kept on
// PostgreSQL as one row per property, keyed by its type's namespace, its short name and the instance (profile).
using System.Reflection;
using System.Text.Json;
using Briraria.Platform.AppSettings.Entities;
using Briraria.Platform.Storage.Middleware;
using Briraria.Platform.Storage.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Briraria.Platform.AppSettings.Entities
{
    /// <summary>
    /// One stored property of a settings object.
    /// </summary>
    public class AppSetting : IAppSettings
    {
        public string Namespace { get; set; }
        public string Instance { get; set; }
        public string Typename { get; set; }
        public string Property { get; set; }
        public string Value { get; set; }
        public string DataType { get; set; }
        public DateTime Timestamp { get; set; }
    }
}

namespace Briraria.Platform.AppSettings
{
    /// <summary>
    /// One stored property of a settings object.
    /// </summary>
    public interface IAppSettings
    {
        string Namespace { get; set; }
        string Instance { get; set; }
        string Typename { get; set; }
        string Property { get; set; }
        string Value { get; set; }
        string DataType { get; set; }
        DateTime Timestamp { get; set; }
    }

    public interface IAppSettingsContext
    {
        IQueryable<IAppSettings> AppSettings { get; }
    }

    /// <summary>
    /// The settings table.
    /// </summary>
    public class AppSettingsContext : DbContext, IAppSettingsContext
    {
        public AppSettingsContext(DbContextOptions<AppSettingsContext> options) : base(options)
        {
        }

        public DbSet<AppSetting> Settings { get; set; }

        public IQueryable<IAppSettings> AppSettings => Settings;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<AppSetting>(e =>
            {
                e.ToTable("AppSettings");
                e.HasKey(s => new { s.Namespace, s.Typename, s.Instance, s.Property });
            });
        }
    }

    public interface IAppSettingsService
    {
        Task<T> GetAsync<T>() where T : class;
        Task<object> GetAsync(Type type, string instance = "Default");
        Task<Dictionary<string, object>> GetListAsync(Type type);
        Task SetAsync(object settings, MutationContext context, string instance = "Default");
        Task DeleteAsync(Type type, MutationContext context, string instance = "Default");
    }

    public class AppSettingsService : IAppSettingsService
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public AppSettingsService(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<T> GetAsync<T>() where T : class
        {
            return (T)await GetAsync(typeof(T));
        }

        public async Task<object> GetAsync(Type type, string instance = "Default")
        {
            using var scope = _scopeFactory.CreateScope();
            var rows = await Rows(scope, type).Where(s => s.Instance == instance).ToListAsync();
            return rows.Count == 0 ? null : Read(type, rows);
        }

        public async Task<Dictionary<string, object>> GetListAsync(Type type)
        {
            using var scope = _scopeFactory.CreateScope();
            var rows = await Rows(scope, type).ToListAsync();
            return rows.GroupBy(s => s.Instance).ToDictionary(g => g.Key, g => Read(type, g));
        }

        public async Task SetAsync(object settings, MutationContext context, string instance = "Default")
        {
            var type = settings.GetType();
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<AppSettingsContext>();
            // Writers of the same settings instance take turns, so the rows of one replace the other's.
            await using var transaction = await db.Database.BeginTransactionAsync();
            await DbLock.GetAsync(db.Database, $"AppSettings#{type.FullName}#{instance}");
            db.Settings.RemoveRange(await Rows(scope, type).Where(s => s.Instance == instance).ToListAsync());
            foreach (var property in Properties(type))
            {
                db.Settings.Add(new AppSetting
                {
                    Namespace = type.Namespace,
                    Typename = type.Name,
                    Instance = instance,
                    Property = property.Name,
                    Value = JsonSerializer.Serialize(property.GetValue(settings), property.PropertyType),
                    DataType = property.PropertyType.Name,
                    Timestamp = DateTime.UtcNow
                });
            }
            await db.SaveChangesAsync(context?.CancellationToken ?? default);
            await transaction.CommitAsync();
        }

        public async Task DeleteAsync(Type type, MutationContext context, string instance = "Default")
        {
            using var scope = _scopeFactory.CreateScope();
            await Rows(scope, type).Where(s => s.Instance == instance).ExecuteDeleteAsync(context?.CancellationToken ?? default);
        }

        private static IQueryable<AppSetting> Rows(IServiceScope scope, Type type)
        {
            return scope.ServiceProvider.GetRequiredService<AppSettingsContext>().Settings.Where(s => s.Namespace == type.Namespace && s.Typename == type.Name);
        }

        private static IEnumerable<PropertyInfo> Properties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite);
        }

        private static object Read(Type type, IEnumerable<AppSetting> rows)
        {
            var settings = Activator.CreateInstance(type);
            foreach (var row in rows)
            {
                var property = type.GetProperty(row.Property);
                if (property != null && property.CanWrite)
                {
                    property.SetValue(settings, JsonSerializer.Deserialize(row.Value, property.PropertyType));
                }
            }
            return settings;
        }
    }

    /// <summary>
    /// Finds a loaded settings type by its namespace and short name.
    /// </summary>
    public class AppSettingsTypeMappingService
    {
        public Type GetMappingType(string nameSpace, string typename)
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a =>
                {
                    try { return a.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
                })
                .FirstOrDefault(t => t.Namespace == nameSpace && t.Name == typename);
        }
    }
}
