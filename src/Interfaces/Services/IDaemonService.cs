using System.Collections.Generic;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис по работе с сервисами
    /// </summary>
    public interface IDaemonService
    {
        /// <summary>
        /// Получает группу типов сервисов по имени библиотеки. Если группа не найдена, то создает новую.
        /// </summary>
        /// <param name="groupName">Имя группы сервисов</param>
        /// <returns><see cref="IDaemonGroup">Найденная или созданная группа типов</see></returns>
        Task<IDaemonGroup> GetOrCreateDaemonGroupAsync(string groupName);

        /// <summary>
        /// Получает тип сервиса по имени. Если тип не найден, то создает новый.
        /// </summary>
        /// <param name="daemonGroup">Группа типов сервисов</param>
        /// <param name="typeInfo">Информация о сервисе</param>
        /// <returns><see cref="IDaemonType">Найденный или созданный тип</see></returns>
        Task<IDaemonType> GetOrCreateDaemonTypeAsync(IDaemonGroup daemonGroup, TypeInfo typeInfo);

        /// <summary>
        /// Получает версию типа сервиса для заданного типа. Если версия не найдена, то создает новую.
        /// </summary>
        /// <param name="daemonType">Тип сервиса</param>
        /// <param name="typeInfo">Информация о сервисе</param>
        /// <returns><see cref="IDaemonTypeVersion">Найденная или созданная версия типа сервиса</see></returns>
        Task<IDaemonTypeVersion> GetOrCreateDaemonTypeVersionAsync(IDaemonType daemonType, TypeInfo typeInfo);

        /// <summary>
        /// Создает сервис в БД
        /// </summary>
        /// <param name="daemonType">Тип сервиса</param>
        /// <param name="virtHostId">Идентификатор виртуального хоста, для которого запускается сервис</param>
        /// <param name="id">Идентификатор создаваемого сервиса</param>
        /// <param name="allowedType">Разрешен ли создаваемый демон к запуску</param>
        /// <returns></returns>
        Task<IDaemonInstance> CreateDaemonInstanceAsync(IDaemonType daemonType, long virtHostId, string id, AllowedType allowedType = AllowedType.Allowed);

        /// <summary>
        /// Получает сервис по идентификатору и типу сервиса
        /// </summary>
        /// <param name="daemonType">Тип сервиса</param>
        /// <param name="virtHostId">Идентификатор виртуального хоста</param>
        /// <returns>Список найденных сервисов</returns>
        Task<IEnumerable<IDaemonInstance>> GetDaemonInstanceAsync(IDaemonType daemonType, long virtHostId);

        /// <summary>
        /// Получает все сервисы по идентификатору и типу сервиса
        /// </summary>
        /// <param name="virtHostId">Идентификатор виртуального хоста</param>
        /// <returns>Список найденных сервисов</returns>
        Task<IEnumerable<IDaemonInstance>> GetAllDaemonInstanceAsync(long virtHostId);

        /// <summary>
        /// Назначает сервису виртуальный хост
        /// </summary>
        /// <param name="isnDaemonInstance">ИСН сервиса</param>
        /// <param name="isnAppHost">ИСН виртуального хоста</param>
        /// <returns></returns>
        Task<IDaemonInstance> SetDaemonInstanceHostAsync(long isnDaemonInstance, long isnAppHost);
    }
}
