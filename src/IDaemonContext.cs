using System.Linq;

using Briraria.Platform.Metadata.Attributes;
using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Контекст
    /// </summary>
    [ContextInterface]
    public interface IDaemonContext :IDbContext
    {
        #region Queryables
        
        /// <summary>
        /// Хост-инстансы
        /// </summary>
        IQueryable<IAppHostInstance> AppHostInstances { get; }
        /// <summary>
        /// Конфигурации хост-инстансов
        /// </summary>
        IQueryable<IAppHostConfig> AppHostConfigs { get; }
        /// <summary>
        /// Типы демонов в рамках разных конфигураций хост-инстансов
        /// </summary>
        IQueryable<IAppHostConfigDaemonType> AppHostConfigDaemonTypes { get; }
        /// <summary>
        /// Виртуальные хосты
        /// </summary>
        IQueryable<IAppHostVirtual> AppHostsVirtual { get; }
        /// <summary>
        /// Назначения экземпляров хостов виртуальным хостам
        /// </summary>
        IQueryable<IAppHostAssignedInstance> AppHostAssignedInstances { get; }
        /// <summary>
        /// Сигналы от хостов
        /// </summary>
        IQueryable<IAppHostPulse> AppHostPulses { get; }
        /// <summary>
        /// Группы демонов
        /// </summary>
        IQueryable<IDaemonGroup> DaemonGroups { get; }
        /// <summary>
        /// Типы демонов
        /// </summary>
        IQueryable<IDaemonType> DaemonTypes { get; }
        /// <summary>
        /// Версии типов демонов
        /// </summary>
        IQueryable<IDaemonTypeVersion> DaemonTypeVersions { get; }
        /// <summary>
        /// Сервисы
        /// </summary>
        IQueryable<IDaemonInstance> DaemonInstances { get; }
        /// <summary>
        /// Привязки хост-экземпляров к демонам
        /// </summary>
        IQueryable<IDaemonInstanceBind> DaemonInstanceBinds { get; }
        #endregion

        #region Create

        /// <summary>
        /// Создать идентификатор хост-экземпляра
        /// </summary>
        /// <returns></returns>
        IAppHostInstance CreateAppHostInstance();

        /// <summary>
        /// Создать конфигурацию хост-экземпляра
        /// </summary>
        /// <returns></returns>
        IAppHostConfig CreateAppHostConfig();

        /// <summary>
        /// Создать назначение версии демон-типа хост-конфигурации
        /// </summary>
        /// <returns></returns>
        public IAppHostConfigDaemonType CreateAppHostConfigDaemonType();

        /// <summary>
        /// Создать виртуальный-хост
        /// </summary>
        /// <returns></returns>
        IAppHostVirtual CreateAppHostVirtual();

        /// <summary>
        /// Создать назначение хост-инстанса к виртуальному хосту
        /// </summary>
        /// <returns></returns>
        IAppHostAssignedInstance CreateAppHostAssignedInstance();

        /// <summary>
        /// Создать сигнал хоста
        /// </summary>
        /// <returns></returns>
        IAppHostPulse CreateAppHostPulse();

        /// <summary>
        /// Создать группу демонов
        /// </summary>
        /// <returns></returns>
        IDaemonGroup CreateDaemonGroup();

        /// <summary>
        /// Создать тип демонов
        /// </summary>
        /// <returns></returns>
        IDaemonType CreateDaemonType();

        /// <summary>
        /// Создать версию типа демона
        /// </summary>
        /// <returns></returns>
        IDaemonTypeVersion CreateDaemonTypeVersion();

        /// <summary>
        /// Создать сервис
        /// </summary>
        /// <returns></returns>
        IDaemonInstance CreateDaemonInstance();

        /// <summary>
        /// Создать привязку хост-экземпляра к демону
        /// </summary>
        /// <returns></returns>
        IDaemonInstanceBind CreateDaemonInstanceBind();
        #endregion
    }
}
