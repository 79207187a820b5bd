/*
 * Builds and runs the daemon web service: it registers two EF Core contexts on the same "Daemon"
 * connection string, then the platform and daemon services, then loads IModule implementations
 * from the configured assemblies. Modules add their services before the container is built. They
 * configure the app afterwards, once the database schema has been created, and controllers are
 * mapped last before the host blocks in Run.
 */
using System.Reflection;

using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon;
using Briraria.Platform.Daemon.Host;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Services;
using Briraria.Platform.Daemon.Storage;
using Briraria.Platform.DbDateTime;
using Briraria.Platform.Hosting.Module;
using Briraria.Platform.Host.Module.Daemons;
using Briraria.Platform.Logging;
using Briraria.Platform.Storage;
using Briraria.Platform.Storage.Middleware;

using Microsoft.EntityFrameworkCore;

var builder = WebApplication.CreateBuilder(args);
var connectionString = builder.Configuration.GetConnectionString("Daemon");

// Хранилище и сервисы платформы
builder.Services.AddDbContext<DaemonContext>(options => options.UseNpgsql(connectionString));
// Both interface registrations resolve the scoped DaemonContext, so within one scope
// IDaemonContext and IDbContext are the same instance and share one change tracker.
builder.Services.AddScoped<IDaemonContext>(sp => sp.GetRequiredService<DaemonContext>());
builder.Services.AddScoped<IDbContext>(sp => sp.GetRequiredService<DaemonContext>());
builder.Services.AddDbContext<AppSettingsContext>(options => options.UseNpgsql(connectionString));
builder.Services.AddScoped<IAppSettingsContext>(sp => sp.GetRequiredService<AppSettingsContext>());
builder.Services.AddSingleton<IAppSettingsService, AppSettingsService>();
builder.Services.AddSingleton<AppSettingsTypeMappingService>();
builder.Services.AddScoped<IMiddlewareContextFactory, MiddlewareContextFactory>();
builder.Services.AddSingleton<IDbDateTime, DbDateTime>();
builder.Services.AddSingleton<ILogContext, LogContext>();
builder.Services.AddSingleton<DaemonHostOptions>();
builder.Services.AddLocalization();
builder.Services.AddHttpContextAccessor();
builder.Services.AddHttpClient();

// Сервисы модуля демонов
builder.Services.AddSingleton<IAppHostService, AppHostService>();
builder.Services.AddSingleton<IDaemonBindingService, DaemonBindingService>();
builder.Services.AddSingleton<IDaemonConfigurationService, DaemonConfigurationService>();
builder.Services.AddSingleton<IDaemonService, DaemonService>();
builder.Services.AddSingleton<IDaemonDomainService, DaemonDomainService>();
builder.Services.AddSingleton<IDaemonExportInfoService, DaemonExportInfoService>();
builder.Services.AddSingleton<IDaemonInteractionService, DaemonInteractionService>();
builder.Services.AddSingleton<IDaemonMutationService, DaemonMutationService>();
builder.Services.AddSingleton<IDaemonHost, DaemonHost>();
// The host starts DaemonHostWrapper when Run is called, which comes after the schema step below
// has finished.
builder.Services.AddHostedService<DaemonHostWrapper>();
builder.Services.AddControllers();

// Модули демонов из сборок, названных в конфигурации (имя сборки или путь к dll)
var modules = (builder.Configuration.GetSection("DaemonModules").Get<string[]>() ?? [])
    .Select(name => name.EndsWith(".dll") ? Assembly.LoadFrom(Path.GetFullPath(name)) : Assembly.Load(name))
    .SelectMany(assembly => assembly.GetTypes())
    .Where(type => typeof(IModule).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (IModule)Activator.CreateInstance(type))
    .ToList();
// Module types are every non-abstract IModule in each configured assembly, created through a
// public parameterless constructor. Names ending in .dll load from a path resolved against the
// current directory. Services can only be registered here, before Build.
modules.ForEach(module => module.ConfigureServices(builder.Services));

var app = builder.Build();

// Схема БД создается, если ее нет
using (var scope = app.Services.CreateScope())
{
    // A scope is needed because both contexts are registered as scoped; each context is disposed
    // with the scope.
    foreach (var db in new DbContext[] { scope.ServiceProvider.GetRequiredService<DaemonContext>(), scope.ServiceProvider.GetRequiredService<AppSettingsContext>() })
    {
        // Adding IF NOT EXISTS makes the generated create script rerunnable, so a later start
        // skips existing tables and indexes instead of failing. The script never alters an
        // existing table, so new columns in the model do not reach an existing database.
        var script = db.Database.GenerateCreateScript()
            .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ")
            .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ")
            .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ");
        db.Database.ExecuteSqlRaw(script);
    }
}

// Modules configure the app after the schema exists and before controllers are mapped.
modules.ForEach(module => module.Configure(app, app.Environment));
app.MapControllers();
app.Run();

public partial class Program
{
}
