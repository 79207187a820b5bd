using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Briraria.Platform.Daemon.Containers;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Services;
using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Interfaces
{
    /// <summary>
    /// Представляет собой центральный компонент для запуска и управления демонами
    /// </summary>
    public interface IDaemonHost
    {
        /// <summary>
        /// Starts the host; the given token becomes the host's CancellationToken.
        /// </summary>
        void Init(CancellationToken cancellationToken = default);

        /// <summary>
        /// Завершение работы хоста
        /// </summary>
        CancellationToken CancellationToken { get; }

        /// <summary>
        /// Gives a logger that is categorised by the type passed in.
        /// </summary>
        ILogger GetLogger(Type type);

        /// <summary>
        /// Виртуальные хосты
        /// </summary>
        ConcurrentDictionary<long, IVirtualHost> VirtualHosts { get; }

        /// <summary>
        /// Типы демонов
        /// </summary>
        IEnumerable<TypeInfo> Types { get; set; }

        /// <summary>
        /// Поставщик сервисов для DI
        /// </summary>
        IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Коллекция зарегистированных демонов
        /// </summary>
        DaemonServicesCollection ServicesCollection { get; set; }


        /// <summary>
        /// Settings for this daemon host.
        /// </summary>
        DaemonHostConfig Config { get; }

        /// <summary>
        /// Текущий хост
        /// </summary>
        IAppHostInstance HostInstance { get; }

        /// <summary>
        /// Конфигурация хоста
        /// </summary>
        IAppHostConfig HostConfig { get; }

        /// <summary>
        /// Контейнер ошибок с именем демона
        /// </summary>
        BaseErrorContainer DaemonErrorContainer { get; }

        /// <summary>
        /// Контейнер ошибок с именем домена
        /// </summary>
        BaseErrorContainer DomainErrorContainer { get; }

        /// <summary>
        /// Creates a virtual host with the given name and adds it to VirtualHosts.
        /// </summary>
        Task CreateVirtualHost(string name);

        /// <summary>
        /// Перезагрузить всё
        /// </summary>
        Task ReloadAllHosts();

        /// <summary>
        /// Завершение работы
        /// </summary>
        Task StopHost();

        /// <summary>
        /// Проверка состояния хоста
        /// </summary>
        Task<IAppHostPulse> PulseHostWorking();

        /// <summary>
        /// Проверка при завершении хоста
        /// </summary>
        Task<IAppHostPulse> PulseHostShutdown();

        /// <summary>
        /// Метрики хоста
        /// </summary>
        /// <returns></returns>
        DaemonHostMetric GetDaemonHostMetric();

        /// <summary>
        /// Метрики типа
        /// </summary>
        /// <returns></returns>
        DaemonTypeMetric GetDaemonTypeMetric(string typeName);

        /// <summary>
        /// Доступно ли соединение с БД
        /// </summary>
        /// <returns></returns>
        Task<bool> IsDbClosed();

        /// <summary>
		/// Выполняет оболочку дочернего демона и ожидает его выполнения.
		/// </summary>
		/// <param name="parent">Родительский демон</param>
		/// <param name="fillConfig">Действие для переопределенния конфигурации</param>
		/// <typeparam name="T">Тип запускаемого демона</typeparam>
		Task<T> RunChildDaemon<T>(DaemonInstanceInfo parent, Action<T> fillConfig = null, string displayName = "") where T : BaseDaemon;

        /// <summary>
        /// Ожидает запус веб-приложения
        /// </summary>
        Task<bool> WaitForAppStartup();
    }
}
