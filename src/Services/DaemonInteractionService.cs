/*
 * Queries and commands daemon hosts over HTTP. Running host configurations from IAppHostService
 * are turned into base URLs, optionally narrowed to the instances assigned to one virtual host,
 * and each host's DaemonHost endpoint is called in turn. Results from all hosts are concatenated,
 * then filtered by a type-name prefix or deduplicated by type name. Hosts are contacted one after
 * another, so an exception from one host ends the whole call and later hosts are not reached.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Interfaces.Services;

using Microsoft.Extensions.Configuration;

namespace Briraria.Platform.Daemon.Services
{
    /// <summary>
    /// Взаимодействие с хостами демонов по HTTP через их DaemonHostController
    /// </summary>
    public class DaemonInteractionService : IDaemonInteractionService
    {
        /// <summary>
        /// Case-insensitive matching lets responses deserialize whatever casing the host uses for
        /// property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly IAppHostService _appHostService;
        private readonly IHttpClientFactory _httpClientFactory;
        private readonly IConfiguration _configuration;

        public DaemonInteractionService(IAppHostService appHostService, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _appHostService = appHostService;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        public async Task<IEnumerable<DaemonInfoVM>> GetDaemonInstancesFromVirtualAsync(long virtualId, string libName = "")
        {
            var result = new List<DaemonInfoVM>();
            foreach (var url in await GetHostUrlsAsync(virtualId))
            {
                // Each assigned host is asked for its instances of this virtual host; a host
                // answering 404 contributes nothing.
                result.AddRange(await GetAsync<DaemonInfoVM>($"{url}/DaemonHost/GetAllDaemonInstancesByVirtual?virtHostId={virtualId}"));
            }
            return FilterByLibrary(result, libName);
        }

        public async Task<IEnumerable<DaemonInfoVM>> GetDaemonInstancesFromListVirtualsAsync(IEnumerable<long> virtualHostsIds, string libName = "")
        {
            // A null or empty list widens the query to every running host rather than returning
            // nothing.
            if (virtualHostsIds == null || !virtualHostsIds.Any())
            {
                return await GetAllDaemonInstancesAsync(libName);
            }
            var result = new List<DaemonInfoVM>();
            // URLs of all listed virtual hosts are merged and deduplicated, so a host assigned to
            // several of them is asked once with the full id list. For example, virtuals 1 and 2
            // both on host A give one POST to A carrying [1, 2].
            foreach (var url in (await Task.WhenAll(virtualHostsIds.Select(id => GetHostUrlsAsync(id)))).SelectMany(u => u).Distinct())
            {
                var response = await _httpClientFactory.CreateClient().PostAsJsonAsync($"{url}/DaemonHost/GetAllDaemonInstancesByListVirtuals", virtualHostsIds.ToList());
                result.AddRange(await response.Content.ReadFromJsonAsync<List<DaemonInfoVM>>(JsonOptions));
            }
            return FilterByLibrary(result, libName);
        }

        public async Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesFromHostAsync(long hostIsn, string libName = "")
        {
            var url = await GetHostUrlAsync(hostIsn);
            // An empty URL means the instance has no running configuration, which yields an empty
            // result without any HTTP call.
            return string.IsNullOrEmpty(url) ? Enumerable.Empty<DaemonInfoVM>() : await GetAllDaemonInstancesFromHostAsync(url, libName);
        }

        public async Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesFromHostAsync(string hostUrl, string libName = "")
        {
            return FilterByLibrary(await GetAsync<DaemonInfoVM>($"{hostUrl}/DaemonHost/GetAllDaemonInstances"), libName);
        }

        public async Task<IEnumerable<DaemonInfoVM>> GetAllDaemonInstancesAsync(string libName = "")
        {
            var result = new List<DaemonInfoVM>();
            // Filtering happens per host inside the call below; results are not deduplicated
            // across hosts.
            foreach (var url in await GetHostUrlsAsync(null))
            {
                result.AddRange(await GetAllDaemonInstancesFromHostAsync(url, libName));
            }
            return result;
        }

        /// <summary>
        /// Адрес хост-инстанса по его запущенной конфигурации; пустая строка, если ее нет.
        /// Имя машины заменяется адресом из настройки DaemonInteraction:Host, если она задана.
        /// </summary>
        public async Task<string> GetHostUrlAsync(long hostIsn)
        {
            // Among the running configurations of this instance, the one with the latest CreatedAt
            // wins. With none, LastOrDefault gives null and HostUrl returns an empty string.
            return HostUrl((await _appHostService.GetRunningAppHostConfigsAsync())
                .Where(c => c.IsnAppHostInstance == hostIsn)
                .OrderBy(c => c.CreatedAt)
                .LastOrDefault());
        }

        private string HostUrl(IAppHostConfig config)
        {
            if (config == null)
            {
                return string.Empty;
            }
            var host = _configuration["DaemonInteraction:Host"] ?? config.AppHostInstance.ComputerName;
            return $"{config.BindingType}://{host}:{config.BindingPort}";
        }

        /// <summary>
        /// Commands post the GUID list to each host of the virtual host; a non-success status
        /// throws and stops before the remaining hosts.
        /// </summary>
        public Task StartDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID) => PostToVirtualAsync("StartDaemonsOnVirtual", virtualId, instancesGUID);

        public Task StopDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID) => PostToVirtualAsync("StopDaemonsOnVirtual", virtualId, instancesGUID);

        public Task TerminateDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID) => PostToVirtualAsync("TerminateDaemonsOnVirtual", virtualId, instancesGUID);

        public Task RunNowDaemonsOnVirtualAsync(long virtualId, List<string> instancesGUID) => PostToVirtualAsync("RunNowDaemonsOnVirtual", virtualId, instancesGUID);

        public async Task<IEnumerable<TypeInfoVM>> GetAllDaemonsTypesAsync()
        {
            var result = new List<TypeInfoVM>();
            foreach (var url in await GetHostUrlsAsync(null))
            {
                result.AddRange(await GetAsync<TypeInfoVM>($"{url}/DaemonHost/GetAllDaemonsTypes"));
            }
            // Types are deduplicated by TypeName, keeping the first occurrence in host order.
            return result.GroupBy(t => t.TypeName).Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Адреса запущенных хост-инстансов; только назначенных виртуальному хосту, если он задан
        /// </summary>
        private async Task<List<string>> GetHostUrlsAsync(long? virtualId)
        {
            var urls = new List<string>();
            foreach (var config in await _appHostService.GetRunningAppHostConfigsAsync())
            {
                // With a virtual id, each running configuration costs one assignment lookup and is
                // kept only if its instance is assigned to that virtual host; null keeps all.
                if (virtualId == null || (await _appHostService.GetAppHostAssignedInstanceAsync(config.IsnAppHostInstance)).Any(a => a.IsnAppHostVirtual == virtualId))
                {
                    urls.Add(HostUrl(config));
                }
            }
            return urls;
        }

        private async Task PostToVirtualAsync(string action, long virtualId, List<string> instancesGUID)
        {
            foreach (var url in await GetHostUrlsAsync(virtualId))
            {
                var response = await _httpClientFactory.CreateClient().PostAsJsonAsync($"{url}/DaemonHost/{action}?virtualId={virtualId}", instancesGUID);
                response.EnsureSuccessStatusCode();
            }
        }

        private async Task<List<T>> GetAsync<T>(string requestUri)
        {
            var response = await _httpClientFactory.CreateClient().GetAsync(requestUri);
            // A 404 from a host is treated as having no items rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return new List<T>();
            }
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadFromJsonAsync<List<T>>(JsonOptions);
        }

        /// <summary>
        /// Экземпляры, чей тип начинается с указанного имени; все, если имя не задано
        /// </summary>
        private static IEnumerable<DaemonInfoVM> FilterByLibrary(IEnumerable<DaemonInfoVM> daemons, string libName)
        {
            // This is a case-sensitive, current-culture prefix match on the type name: libName
            // "Foo.Bar" keeps "Foo.Bar.Cleanup" and also "Foo.BarExtra.Job". The result is
            // materialized so it is not re-evaluated.
            return string.IsNullOrEmpty(libName)
                ? daemons.ToList()
                : daemons.Where(d => d.DaemonInstance.TypeName.StartsWith(libName)).ToList();
        }
    }
}
