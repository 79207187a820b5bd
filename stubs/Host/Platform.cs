// Stand-ins for small parts of the maker's platform libraries: metadata markers, the database clock, the
// log context, the module contract, the hosted-daemon base, the cron helper and the spreadsheet licence loader.
using Briraria.Platform.Logging;
using Briraria.Platform.Storage;
using Cronos;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace Briraria.Platform.Metadata.Attributes
{
    /// <summary>Marks a static class of the metadata.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticAttribute : Attribute
    {
    }

    /// <summary>Marks a type shared between modules.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SharedAttribute : Attribute
    {
    }

    /// <summary>Marks the interface of a storage context.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class ContextInterfaceAttribute : Attribute
    {
    }
}

namespace Briraria.Platform.DbDateTime
{
    public interface IDbDateTime
    {
        /// <summary>
        /// The database server's UTC time.
        /// </summary>
        Task<DateTime> UtcNowAsync();
    }

    public class DbDateTime : IDbDateTime
    {
        private readonly IServiceScopeFactory _scopeFactory;

        public DbDateTime(IServiceScopeFactory scopeFactory)
        {
            _scopeFactory = scopeFactory;
        }

        public async Task<DateTime> UtcNowAsync()
        {
            using var scope = _scopeFactory.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IDbContext>();
            var now = await db.Database.SqlQuery<DateTime>($"SELECT now() AS \"Value\"").ToListAsync();
            return now[0];
        }
    }
}

namespace Briraria.Platform.Logging
{
    public interface ILogContext
    {
        /// <summary>
        /// Adds the properties to every log entry written until the scope is disposed.
        /// </summary>
        IDisposable SetProperties(params (string Name, string Value)[] properties);
    }

    public class LogContext : ILogContext
    {
        private readonly ILogger _logger;

        public LogContext(ILogger<LogContext> logger)
        {
            _logger = logger;
        }

        public IDisposable SetProperties(params (string Name, string Value)[] properties)
        {
            return _logger.BeginScope(properties.ToDictionary(p => p.Name, p => (object)p.Value));
        }
    }
}

namespace Briraria.Platform.Hosting.Module
{
    /// <summary>
    /// A module the program loads: its services before the container is built, its pipeline after.
    /// </summary>
    public interface IModule
    {
        void Configure(IApplicationBuilder app, IWebHostEnvironment env);
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Briraria.Platform.Host.Module.Daemons
{
    /// <summary>
    /// Options of a hosted daemon.
    /// </summary>
    public class DaemonHostOptions
    {
    }

    /// <summary>
    /// A background service of the platform host.
    /// </summary>
    public abstract class Daemon : BackgroundService
    {
        protected Daemon(ILogger logger, IStringLocalizerFactory localizerFactory, DaemonHostOptions options, ILogContext logContext)
        {
        }
    }
}

namespace Briraria.Platform.Utils.Cron
{
    public static class CronHelper
    {
        /// <summary>
        /// The next occurrence after now in local time, or null; five fields, or six with seconds.
        /// </summary>
        public static DateTimeOffset? GetNextDateLocal(string cron)
        {
            var format = cron.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length == 6 ? CronFormat.IncludeSeconds : CronFormat.Standard;
            return CronExpression.Parse(cron, format).GetNextOccurrence(DateTimeOffset.Now, TimeZoneInfo.Local);
        }
    }
}

namespace Briraria.Platform.ThirdParty.AsposeLicense
{
    public static class SetAsposeLicense
    {
        /// <summary>
        /// The licence loader of the spreadsheet library. No licence key exists here, so none is loaded.
        /// </summary>
        public static void CellsLicense()
        {
        }
    }
}
