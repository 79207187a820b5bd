/*
 * Resolves daemon configuration through the app-settings service, either for one named instance or
 * as a dictionary for the whole configuration type. The string overloads first map a namespace and
 * type name to a Type through AppSettingsTypeMappingService. They then make the same call as the
 * Type overloads.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briraria.Platform.AppSettings;
using Briraria.Platform.AppSettings.Entities;
using Briraria.Platform.Daemon.Interfaces.Services;

namespace Briraria.Platform.Daemon.Services
{
    public class DaemonConfigurationService : IDaemonConfigurationService
    {
        private readonly AppSettingsTypeMappingService _typeMappingService;
        private readonly IAppSettingsService _appSettingsService;

        public DaemonConfigurationService(
            AppSettingsTypeMappingService typeMappingService,
            IAppSettingsService appSettingsService)
        {
            _typeMappingService = typeMappingService;
            _appSettingsService = appSettingsService;
        }

        /// <summary>
        /// Looks up the configuration Type for the namespace and type name, then reads the named
        /// instance, which defaults to "Default".
        /// </summary>
        public async Task<object> GetDaemonInstanceConfig(string nameSpace, string typename, string instance = "Default")
        {
            Type configuration = _typeMappingService.GetMappingType(nameSpace, typename);
            return await _appSettingsService.GetAsync(configuration, instance);
        }

        public async Task<object> GetDaemonInstanceConfig(Type configurationType, string instance = "Default")
        {
            return await _appSettingsService.GetAsync(configurationType, instance);
        }

        /// <summary>
        /// Maps the namespace and type name to a Type, then returns the full dictionary from
        /// GetListAsync for that type.
        /// </summary>
        public async Task<Dictionary<string, object>> GetDaemonListConfig(string nameSpace, string typename)
        {
            Type configuration = _typeMappingService.GetMappingType(nameSpace, typename);
            return await _appSettingsService.GetListAsync(configuration);
        }

        public async Task<Dictionary<string, object>> GetDaemonListConfig(Type configurationType)
        {
            return await _appSettingsService.GetListAsync(configurationType);
        }
    }
}
