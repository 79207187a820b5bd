using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.DependencyInjection;
using Briraria.Platform.AppSettings;
using Briraria.Platform.Daemon.Localization;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Types;
using Briraria.Platform.Storage.Exceptions;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Сервис отработки изменений сущностей.
    /// </summary>
    public class DaemonMutationService : IDaemonMutationService
    {
        /// <summary>
        /// Отображаемое имя виртуального хоста "@System"
        /// </summary>
        public const string SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME = "@System";

        #region fields

        private readonly AppSettings.IAppSettingsService _appSettingsService;
        private readonly IDaemonDomainService _daemonDomainService;

        #endregion

        #region ctor

        /// <summary>
        /// Конструктор класса.
        /// </summary>
        /// <param name="appSettingsService">Сервис конфигураций приложения со встроенной библиотекой.</param>
        /// <param name="daemonDomainService">daemon domain service.</param>
        public DaemonMutationService(IAppSettingsService appSettingsService, IDaemonDomainService daemonDomainService)
        {
            _appSettingsService = appSettingsService;
            _daemonDomainService = daemonDomainService;
        }

        #endregion

        #region public methods

        /// <summary>
        /// Проверка возможности удаления связанных записей назначений экземпляров демонов виртуального хоста приложения.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="appHostInstance">Экземпляр WEB приложения.</param>
        public async Task DeleteAppHostAssignedInstancesAsync(IMiddlewareContext context, IAppHostInstance appHostInstance)
        {
            // A missing host instance, or one without loaded assignments, needs no check.
            if (appHostInstance == null)
            {
                return;
            }

            if (appHostInstance.AppHostAssignedInstances != null &&
                appHostInstance.AppHostAssignedInstances.Any())
            {
                // получение системного экземпляра хоста
                var systemAppHostVirtual = await ((IDaemonContext)context.Db).AppHostsVirtual
                                                                             .AsNoTracking()
                                                                             .Include(e => e.AppHostAssignedInstances)
                                                                             .FirstOrDefaultAsync(e => e.DisplayName == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME);
                // Without a system host there is nothing to protect, so the check ends here.
                if (systemAppHostVirtual == null)
                {
                    return;
                }

                // удаление одного экземпляра системного хоста приложения запрещено
                // при этом может остаться пустой системный экземпляр хоста приложения
                if (appHostInstance.AppHostAssignedInstances.Any(e => e.IsnAppHostVirtual == systemAppHostVirtual.IsnAppHostVirtual) &&
                    !systemAppHostVirtual.AppHostAssignedInstances.Any())
                {
                    throw new BusinessLogicException(Errors.DeleteSingleSystemAppHostInstanceDenied);
                }
            }
        }

        /// <summary>
        /// Логика работы с присвоением экземпляра WEB приложения (виртуальному хосту)
        /// Логика работы происходит до того, как изменения будут сохранены в БД.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="entityEntry">Сущность EF со состояниями.</param>
        public async Task AppHostAssignedInstanceLogicAsync(IMiddlewareContext context, EntityEntry entityEntry)
        {
            // сущность присвоения экземпляра WEB приложения (виртуальному хосту)
            var appHostAssignedInstance = (IAppHostAssignedInstance)entityEntry.Entity;

            var daemonContext = (IDaemonContext)context.Db;

            // экземпляр WEB приложения (виртуального хоста)
            var appHostVirtual = appHostAssignedInstance.AppHostVirtual ??
                                 await daemonContext.AppHostsVirtual.FirstAsync(e => e.IsnAppHostVirtual == appHostAssignedInstance.IsnAppHostVirtual, context.CancellationToken);

            // получение всех экземпляров виртуального хоста приложения присвоенных ну всю ноду
            var appHostAssignedInstances = await daemonContext.AppHostAssignedInstances.AsNoTracking()
                                                                                       .Where(e => e.IsnAppHostVirtual == appHostVirtual.IsnAppHostVirtual)
                                                                                       .Select(e => e.IsnAppHostInstance)
                                                                                       .ToListAsync(context.CancellationToken);

            // Pending assignments for the same virtual host are taken from the change tracker, so
            // the limit and the system host checks see every assignment added or removed in the
            // current save, not just this entry.
            var assignedInstancesChangeTracker = context.Db.ChangeTracker.Entries<IAppHostAssignedInstance>()
                                                              .Where(e => e.Entity.IsnAppHostVirtual == appHostAssignedInstance.IsnAppHostVirtual);

            var addedAssignedInstances = assignedInstancesChangeTracker.Where(e => e.State == EntityState.Added)
                                                                       .Select(e => e.Entity.IsnAppHostInstance);

            var deletedAssignedInstances = assignedInstancesChangeTracker.Where(e => e.State == EntityState.Deleted)
                                                                         .Select(e => e.Entity.IsnAppHostInstance);

            // When every stored assignment of the system host is being removed and none is being
            // added, the host would be left with no assignment, so the removal is refused. The
            // error depends on whether that host had one assignment or several.
            if (entityEntry.State == EntityState.Deleted && appHostVirtual.DisplayName == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME)
            {
                // остальные экземпляры не добавлялись и общее количество исключений из списка равно числу пар для хоста
                if (!addedAssignedInstances.Any() && deletedAssignedInstances.Count() == appHostAssignedInstances.Count)
                {
                    // один экземпляр системного хоста присутствует, операция исключения запрещена
                    // все исключения системного хоста, операция исключения запрещена
                    throw new BusinessLogicException(appHostAssignedInstances.Count == 1 ?
                                                         Errors.DeleteSingleSystemAppHostInstanceDenied :
                                                         Errors.DeleteAllSystemAppHostInstancesDenied);
                }
            }

            // количество экземпляров WEB приложения (виртуального хоста назначенных на экземпляр хоста)
            var assignedInstancesCount = appHostAssignedInstances.Concat(addedAssignedInstances).Except(deletedAssignedInstances).Count();

            // настройки сервиса БД с демонами
            var daemonDomainOptions = await _daemonDomainService.GetOptionsAsync();

            // проверка на максимум назначенных экземпляров WEB приложений (виртуальных хостов) для оконечной точки (ноды)
            if (assignedInstancesCount > daemonDomainOptions.MaxAppHostAssignedInstanceCount)
            {
                throw new BusinessLogicException(string.Format(Errors.ExceedMaxAppHostAssignedInstanceCount,
                                                          daemonDomainOptions.MaxAppHostAssignedInstanceCount));
            }
        }

        /// <summary>
        /// Логика работы с экземпляром WEB приложения (виртуальным хостом).
        /// Логика работы происходит до того, как изменения будут сохранены в БД.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="entityEntry">Сущность EF со состояниями.</param>
        public async Task AppHostVirtualLogicAsync(IMiddlewareContext context, EntityEntry entityEntry)
        {
            // сущность экземпляра WEB приложения (виртуального хоста)
            var appHostVirtual = (IAppHostVirtual)entityEntry.Entity;

            if (entityEntry.State == EntityState.Added)
            {
                if (appHostVirtual.DisplayName == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME)
                {
                    throw new BusinessLogicException(Errors.AddedSystemAppHostVirtual);
                }

                // A user id of -1 means the user was not set, and the host is refused.
                if(appHostVirtual.UserId == -1L)
                {
                    throw new BusinessLogicException(Errors.AddedAppHostVirtualUserUndefined);
                }

                // New hosts must have a name that no stored host uses.
                await CheckUniqAppHostVirtualDisplayNameAsync(context, appHostVirtual.DisplayName);
            }

            if (entityEntry.State == EntityState.Modified &&
                AnyFieldsChanged(entityEntry, nameof(IAppHostVirtual.DisplayName)))
            {
                // The system host keeps its name, so any rename away from "@System" is refused.
                // Taking a name that matches "@System" is refused as well, which keeps that name
                // unique to the system host.
                if ((string)entityEntry.OriginalValues[nameof(IAppHostVirtual.DisplayName)] == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME)
                {
                    throw new BusinessLogicException(Errors.ModifiedSystemAppHostVirtualNameDenied);
                }

                if (appHostVirtual.DisplayName == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME &&
                    (string)entityEntry.OriginalValues[nameof(IAppHostVirtual.DisplayName)] != SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME)
                {
                    throw new BusinessLogicException(Errors.ModifiedAppHostVirtualSystemDisplayName);
                }

                // The new name must not be used by any stored host. Only the name is checked, so
                // the row being edited is compared too.
                await CheckUniqAppHostVirtualDisplayNameAsync(context, appHostVirtual.DisplayName);
            }

            // удаление экземпляров демонов
            if (entityEntry.State == EntityState.Deleted)
            {
                // The system host can never be deleted.
                if (appHostVirtual.DisplayName == SYSTEM_APP_HOST_VIRTUAL_DISPLAY_NAME)
                {
                    throw new BusinessLogicException(Errors.DeleteSystemAppHostVirtualDenied);
                }

                var daemonContext = (IDaemonContext)context.Db;

                // если ассоциированные экземпляры демонов не загружены, загружаем принудительно
                if (appHostVirtual.DaemonInstances == null ||
                    !appHostVirtual.DaemonInstances.Any())
                {
                    appHostVirtual.DaemonInstances = await daemonContext.DaemonInstances
                                                                        .Where(e => e.IsnAppHostVirtual == appHostVirtual.IsnAppHostVirtual)
                                                                        .ToListAsync(context.CancellationToken);
                }

                // если ассоциированные экземпляры назначения экземпляров демонов WEB приложениям не загружены, загружаем принудительно
                if (appHostVirtual.AppHostAssignedInstances == null ||
                    !appHostVirtual.AppHostAssignedInstances.Any())
                {
                    appHostVirtual.AppHostAssignedInstances = await daemonContext.AppHostAssignedInstances
                                                                                 .Where(e => e.IsnAppHostVirtual == appHostVirtual.IsnAppHostVirtual)
                                                                                 .ToListAsync(context.CancellationToken);
                }
            }
        }

        /// <summary>
        /// Удаление конфигураций экземпляров демонов виртуального хоста.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="appHostVirtual">Экземпляр WEB приложения (виртуального хоста).</param>
        public async Task DeleteDaemonInstancesAsync(IMiddlewareContext context, IAppHostVirtual appHostVirtual)
        {
            if (appHostVirtual == null)
            {
                return;
            }

            if (appHostVirtual.DaemonInstances != null &&
                appHostVirtual.DaemonInstances.Any())
            {
                foreach (var daemonInstance in appHostVirtual.DaemonInstances)
                {
                    await DeleteDaemonInstanceConfigurationAsync(context, daemonInstance);
                }
            }
        }

        /// <summary>
        /// Логика работы с экземпляром демона.
        /// Логика работы происходит до того, как изменения будут сохранены в БД.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="entityEntry">Сущность EF со состояниями.</param>
        public async Task DaemonInstanceLogicAsync(IMiddlewareContext context, EntityEntry entityEntry)
        {
            var daemonInstance = (IDaemonInstance)entityEntry.Entity;

            var daemonContext = (IDaemonContext)context.Db;

            if (entityEntry.State == EntityState.Added)
            {
                // сущность демона, которому принадлежит данный экземпляр
                // из-за ошибки в Postgres запрос, при авто формировании MultiInstance в поле DaemonTypeId ошибка
                // поэтому добавлен AsNoTracking на загрузку.
                var daemonType = await daemonContext.DaemonTypes.AsNoTracking()
                                                    .FirstAsync(e => e.IsnDaemonType == daemonInstance.IsnDaemonType, context.CancellationToken);

                // версия демона (последняя)
                var daemonTypeVersion = await daemonContext.DaemonTypeVersions.AsNoTracking()
                                                           .OrderByDescending(e => e.IsnDaemonTypeVersion)
                                                           .FirstAsync(e => e.IsnDaemonType == daemonType.IsnDaemonType, context.CancellationToken);

                // Every new instance starts with the identifier "Default". Only the Cooperative
                // mode replaces it with a numbered identifier.
                daemonInstance.DaemonInstanceId = "Default";

                // The latest version of the type, the one with the highest key, decides how many
                // instances may exist. Modes not listed here keep "Default" and are not checked.
                switch (daemonTypeVersion.MultiInstance)
                {
                    // допустимо только существующее
                    case MultiInstanceType.Parallel:

                        // In Parallel mode a type may have only one instance on each virtual host.
                        if(await daemonContext.DaemonInstances.AsNoTracking()
                                              .AnyAsync(e => e.IsnDaemonType == daemonType.IsnDaemonType &&
                                                             e.IsnAppHostVirtual == daemonInstance.IsnAppHostVirtual, context.CancellationToken))
                        {
                            throw new BusinessLogicException(string.Format(Errors.AddParallelDaemonInstanceDenied, daemonType.DaemonName));
                        }

                        break;
                    // допустимо одно существующее
                    case MultiInstanceType.Standby:

                        // In Standby mode a type may have only one instance across all hosts.
                        if (await daemonContext.DaemonInstances.AsNoTracking()
                                               .AnyAsync(e => e.IsnDaemonType == daemonType.IsnDaemonType, context.CancellationToken))
                        {
                            throw new BusinessLogicException(string.Format(Errors.AddStandbyDaemonInstanceDenied, daemonType.DaemonName));
                        }

                        break;
                    // формируемое имя
                    case MultiInstanceType.Cooperative:

                        var daemonInstancesIds = daemonContext.DaemonInstances.AsNoTracking()
                                                              .Where(e => e.IsnDaemonType == daemonType.IsnDaemonType &&
                                                                          e.DaemonInstanceId != "Default")
                                                              .Select(e => System.Convert.ToInt64(e.DaemonInstanceId));

                        // When no numbered instance exists the maximum starts at -1, so the first
                        // generated identifier is 0. With stored identifiers 0, 1 and 4 the next
                        // one is 5. Only identifiers other than "Default" take part, and each must
                        // convert to a whole number.
                        var maxInstanceIndex = await daemonInstancesIds.AnyAsync() ? await daemonInstancesIds.MaxAsync() : -1;

                        // The identifier is the maximum index plus one, and the display name is
                        // built from it below. An identifier of 5, for example, gives the name
                        // JOB5.
                        daemonInstance.DaemonInstanceId = $"{++maxInstanceIndex}";

                        daemonInstance.DisplayName = $"JOB{daemonInstance.DaemonInstanceId}";

                        break;
                }
            }
        }

        /// <summary>
        /// Удаление конфигураций экземпляра демона.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="daemonInstance">Экземпляр демона.</param>
        public async Task DeleteDaemonInstanceConfigurationAsync(IMiddlewareContext context, IDaemonInstance daemonInstance)
        {
            if (daemonInstance == null)
            {
                return;
            }

            // коллекция с описаниями демонов из именованных сборок
            var typeCollection = DaemonServiceProvider.GetServices<TypeCollection>();

            // объединение типов демонов с типами встроенной библиотеки
            var types = typeCollection.SelectMany(c => c.Collection);

            var daemonContext = (IDaemonContext)context.Db;

            // сущность демона, которому принадлежит данный экземпляр
            var daemonType = await daemonContext.DaemonTypes.AsNoTracking()
                                                .FirstAsync(e => e.IsnDaemonType == daemonInstance.IsnDaemonType,
                                                            context.CancellationToken);

            // поиск типа демона из встроенной библиотеки
            var typeInfo = types.FirstOrDefault(type => type.Type.FullName == daemonType.ClassName);

            // Each instance keeps its own job settings, stored under its identifier.
            if (typeInfo.JobConfigurationType != null)
            {
                await _appSettingsService.DeleteAsync(typeInfo.JobConfigurationType, new MutationContext(context), daemonInstance.DaemonInstanceId);
            }

            if (typeInfo.DefaultConfigurationType != null)
            {
                // The shared "Default" settings are deleted only when no other instance of this
                // type remains.
                if (await daemonContext.DaemonInstances.AsNoTracking()
                                       .AnyAsync(instance => instance.IsnDaemonType == daemonType.IsnDaemonType &&
                                                             instance.IsnDaemonInstance != daemonInstance.IsnDaemonInstance))
                {
                    return;
                }

                await _appSettingsService.DeleteAsync(typeInfo.DefaultConfigurationType, new MutationContext(context), "Default");
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Сравнение полей которые изменились с передачей имен элементов для сравнения.
        /// </summary>
        /// <param name="entry">Сущность EntityFramework.</param>
        /// <param name="propNames">Массив наименований свойств для сравнения.</param>
        /// <returns>Признак изменения хотя бы одного поля.</returns>
        private static bool AnyFieldsChanged(EntityEntry entry, params string[] propNames)
        {
            // At least one property name is required. An empty list is rejected the same way as
            // null.
            if (propNames == null ||
                !propNames.Any())
            {
                throw new System.ArgumentNullException(nameof(propNames));
            }

            foreach (var propName in propNames)
            {
                var original = entry.OriginalValues[propName];
                var current = entry.CurrentValues[propName];

                // Values are compared with object.Equals, so two nulls count as unchanged and
                // boxed values are compared by value.
                if (!Equals(original, current))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Проверка имени виртуального хоста на уникальность.
        /// </summary>
        /// <param name="context">Контекст запроса.</param>
        /// <param name="displayName">Отображаемое имя виртуального хоста.</param>
        private async Task CheckUniqAppHostVirtualDisplayNameAsync(IMiddlewareContext context, string displayName)
        {
            // проверка на уникальность отображаемого имени данных для хоста приложения
            if (await(context.Db as IDaemonContext).AppHostsVirtual
                                                                 .Where(a => a.DisplayName == displayName)
                                                                 .AnyAsync(context.CancellationToken))
            {
                // This same error is used both for adding and for renaming a host.
                throw new BusinessLogicException(Errors.AddedAppHostVirtualNotUniq);
            }
        }

        #endregion
    }
}
