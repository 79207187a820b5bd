using System.Threading.Tasks;
using System.Collections.Generic;

using Briraria.Platform.Daemon.Controllers.ViewModels;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Интерфейс взаимодействия с контроллером <see cref="DaemonsViewController"/> для просмотра демонов
    /// </summary>
    public interface IDaemonInteractionService
    {
        /// <summary>
        /// Получает список демонов на конкретном виртуальном хосте
        /// </summary>
        /// <param name="virtualId"></param> IDAppVirtualHost виртуального хоста, на котором запущен демон
        /// <param name="libName"></param> Необязательный параметр для выбора демонов конкретной библиотеки
        Task<IEnumerable<DaemonInfoVM>> GetDaemonInstancesFromVirtualAsync(long virtualId, string libName = "");

        /// <summary>
        /// Получает демонов на указанном виртуальном хосте,
        /// или со всех, если виртуальные хосты не указаны
        /// </summary>
        /// <param name="virtualHostsIds"></param> Список IDAppVirtualHost виртуальных хостов, на которых нужно получить список демонов
        /// <param name="libName"></param> Необязательный параметр для выбора демонов конкретной библиотеки
        Task<IEnumerable<DaemonInfoVM>> GetDaemonInstancesFromListVirtualsAsync(IEnumerable<long> virtualHostsIds, string libName = "");

        /// <summary>
        /// Получает список всех демонов на указанном хосте (любые виртуальные хосты)
        /// </summary>
        /// <param name="hostIsn"></param> ISNAppHost Интересующего хоста
        /// <param name="libName"></param> Необязательный параметр для выбора демонов конкретной библиотеки
        Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesFromHostAsync(long hostIsn, string libName = "");

        /// <summary>
        /// Получает список всех демонов на указанном хосте (любые виртуальные хосты)
        /// </summary>
        /// <param name="hostUrl"></param> Url Интересующего хоста
        /// <param name="libName"></param> Необязательный параметр для выбора демонов конкретной библиотеки
        Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesFromHostAsync(string hostUrl, string libName = "");

        /// <summary>
        /// Получает список всех демонов на всех хостах
        /// </summary>
        /// <param name="libName"></param> Необязательный параметр для выбора демонов конкретной библиотеки
        Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesAsync(string libName = "");

        /// <summary>
        /// Возвращает Url на хост
        /// </summary>
        /// <param name="hostIsn"></param> ISNAppHost хоста
        /// <returns></returns>
        Task<string> GetHostUrlAsync(long hostIsn);

        /// <summary>
        /// Старт демонов в инстансе по их GUID
        /// </summary>
        /// <param name="virtualId"></param> IDAppVirtualHost виртуального хоста
        /// <param name="instancesGUID"></param> Список GUID демонов, которых надо запустить
        Task StartDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID);

        /// <summary>
        /// Остановка демонов в инстансе по их GUID
        /// </summary>
        /// <param name="virtualId"></param> IDAppVirtualHost виртуального хоста
        /// <param name="instancesGUID"></param> Список GUID демонов, которых надо остановить
        Task StopDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID);

        /// <summary>
        /// Принудительная остановка демонов в инстансе по их GUID
        /// </summary>
        /// <param name="virtualId"></param> IDAppVirtualHost виртуального хоста
        /// <param name="instancesGUID"></param> Список GUID демонов, которых надо принудительно остановить
        Task TerminateDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID);

        /// <summary>
        /// Запуск выполнения демонов по их GUID
        /// </summary>
        /// <param name="virtualId"></param> IDAppVirtualHost виртуального хоста
        /// <param name="instancesGUID"></param> Список GUID демонов, которых надо запустить
        Task RunNowDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID);

        /// <summary>
        /// Получает список всех типов демонов
        /// </summary>
        Task<IEnumerable<TypeInfoVM>> GetAllDaemonsTypesAsync();

    }
}
