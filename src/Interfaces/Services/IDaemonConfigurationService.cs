using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Interfaces;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Reads the stored configuration profiles for a daemon; the profile name defaults to
    /// "Default".
    /// </summary>
    public interface IDaemonConfigurationService
    {
        /// <summary>
        /// Получение пользовательских настроек демона
        /// </summary>
        /// <param name="nameSpace">Namespace</param>
        /// <param name="typename">Имя класса</param>
        /// <param name="instance">Профиль конфигурации</param>
        /// <returns>JSON-объект с параметрами конфигурации</returns>
        Task<dynamic> GetDaemonInstanceConfig(string nameSpace, string typename, string instance = "Default");

        /// <summary>
        /// Получение пользовательских настроек демона
        /// </summary>
        /// <param name="configurationType">Тип конфигурации проекта</param>
        /// <param name="instance">Профиль конфигурации</param>
        /// <returns>Объект с параметрами конфигурации</returns>
        Task<dynamic> GetDaemonInstanceConfig(Type configurationType, string instance = "Default");

        /// <summary>
        /// Возвращает Профиль конфигурации+сдвиг+конфигурация
        /// </summary>
        /// <param name="nameSpace">Namespace</param>
        /// <param name="typename">Имя класса</param>
        /// <returns>Словарь с параметрами моделей конфигурации</returns>
        Task<Dictionary<string, object>> GetDaemonListConfig(string nameSpace, string typename);

        /// <summary>
        /// Возвращает Профиль конфигурации+сдвиг+конфигурация
        /// </summary>
        /// <param name="configurationType">Тип конфигурации проекта</param>
        /// <returns>Словарь с параметрами моделей конфигурации</returns>
        Task<Dictionary<string, object>> GetDaemonListConfig(Type configurationType);
    }
}
