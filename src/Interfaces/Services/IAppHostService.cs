using System.Collections.Generic;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Types;
using Briraria.Platform.Storage.Middleware;

using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис по работе с хост-инстансом
    /// </summary>
    public interface IAppHostService
    {
        #region Менеджмент виртуальных хостов

        /// <summary>
        /// Запросить список доступных виртуальных хостов
        /// </summary>
        /// <returns>Список доступных виртуальных хостов</returns>
        Task<IEnumerable<IAppHostVirtual>> GetListAppHostsAsync();

        /// <summary>
        /// Создать новый виртуальный хост
        /// </summary>
        /// <param name="name">Имя нового хоста</param>
        /// <returns>Новый виртуальный хост в БД</returns>
        Task<IAppHostVirtual> CreateAppHostVirtualAsync(string name);

        /// <summary>
        /// Создать новый системый виртуальный хост
        /// </summary>
        /// <param name="name">Имя нового хоста</param>
        /// <returns>Новый системный виртуальный хост в БД</returns>
        Task<IAppHostVirtual> CreateSystemAppHostVirtualAsync(string name);

        #endregion
        #region Менеджмент хост-инстансов

        /// <summary>
        /// Создание запись про новый хост-инстанс в БД
        /// </summary>
        /// <param name="machineName">Имя машины, на котором запущен хост-инстанс</param>
        /// <param name="instanceName">Имя хост-инстанса</param>
        /// <returns>Созданная запись в БД</returns>
        Task<IAppHostInstance> CreateInstanceOfAppHostInstance(string machineName, string instanceName);
        /// <summary>
        /// Получить хост-инстанса из БД
        /// </summary>
        /// <param name="machineName">Имя машины, на котором запущен хост-инстанс</param>
        /// <param name="instanceName">Имя хост-инстанса</param>
        /// <returns>Найденный хост-инстанс из БД, или null</returns>
        Task<IAppHostInstance> GetInstanceOfAppHostInstance(string machineName, string instanceName);

        /// <summary>
        /// Получить конфигурацию для хост-инстанса
        /// </summary>
        /// <param name="appHostInstance">Хост-инстанс</param>
        /// <param name="port">Порт</param>
        /// <returns>Найденная или созданная конфигурация</returns>
        Task<IAppHostConfig> GetAppHostConfigAsync(IAppHostInstance appHostInstance, int port);
        /// <summary>
        /// Создать конфигурацию для хост-инстанса
        /// </summary>
        /// <param name="appHostInstance">Хост-инстанс</param>
        /// <param name="port">Порт</param>
        /// <param name="bindingType">Тип привязки</param>
        /// <param name="daemonTypeVersions">Версии типов демонов, доступные в рамках конфигурации</param>
        /// <returns>Новая конфигурация хост-инстанса в БД</returns>
        Task<IAppHostConfig> CreateAppHostConfigAsync(IAppHostInstance appHostInstance, int port, string bindingType, IEnumerable<IDaemonTypeVersion> daemonTypeVersions);
        /// <summary>
        /// Обновить конфигурацию хост-инстанса
        /// </summary>
        /// <param name="isnAppHostConfig">ИСН конфигурации</param>
        /// <param name="port">Порт</param>
        /// <param name="bindingType">Тип привязки</param>
        /// <returns>Обновленная конфигурация хост-инстанса в БД</returns>
        Task<IAppHostConfig> UpdateAppHostConfigAsync(long isnAppHostConfig, int port, string bindingType);

        /// <summary>
        /// Получить конфигурации всех запущенных хост-инстансов
        /// </summary>
        /// <returns></returns>
        Task<IEnumerable<IAppHostConfig>> GetRunningAppHostConfigsAsync();

        /// <summary>
        /// Синхронизация состояния хост-инстанса
        /// </summary>
        /// <remarks>
        /// Если хост-инстанс останавливается, экземпляры демонов, которые были на нем запущены, привязываются к другому хост-инстансу
        /// </remarks>
        /// <param name="appHostConfigId">Идентификатор конфигурации, обновляющей состояние</param>
        /// <param name="runId">Текущее состояние запусков</param>
        /// <param name="status">Статус работы хост-инстанса</param>
        /// <param name="message">Сообщение</param>
        /// <returns></returns>
        Task<IAppHostPulse> HostPulseAsync(long appHostConfigId, string runId, StatusType status, string message);

        #endregion
        #region Привязка хост-инстансов к виртуальному хосту

        /// <summary>
        /// Получить список виртуальных хостов на которые привязан данный хост инстанс
        /// </summary>
        /// <param name="instanceIsn">ИСН хост-инстанса</param>
        /// <returns></returns>
        Task<IEnumerable<IAppHostAssignedInstance>> GetAppHostAssignedInstanceAsync(long instanceIsn);

        /// <summary>
        /// Получить количество привязанных к виртуальному хосту хост-инстансов 
        /// </summary>
        /// <param name="virtualHostIsn">ИСН виртуального хоста</param>
        /// <returns></returns>
        Task<int> GetAppHostAssignedInstanceCountAsync(long virtualHostIsn);

        /// <summary>
        /// Привязать хост-инстанс к виртуальному хосту
        /// </summary>
        /// <param name="instanceIsn"></param>
        /// <param name="hostIsn"></param>
        /// <returns></returns>
        Task<IAppHostAssignedInstance> CreateAppHostAssignedInstanceAsync(long instanceIsn, long hostIsn);

        /// <summary>
        /// Привязать хост-инстанс к виртуальному хосту с учетом его опций 
        /// </summary>
        /// <param name="instanceIsn"></param>
        /// <param name="virtualHostIsn"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        Task<IAppHostAssignedInstance> CreateAppHostAssignedInstanceWithOptionsCheckAsync(long instanceIsn, long virtualHostIsn, DaemonDomainOptions options);
        #endregion

        /// <summary>
        /// Возвращает список <see cref="IAppHostConfigDaemonType"/>
        /// </summary>
        /// <param name="isnHostConfig">ИСН конфигурации хоста</param>
        /// <returns>Список соответсвий демон-типов с конфигурацией хоста</returns>
        Task<IEnumerable<IAppHostConfigDaemonType>> GetAppHostConfigDaemonTypesAsync(long isnHostConfig);
    }
}
