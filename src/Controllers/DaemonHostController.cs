/*
 * Exposes the daemon host over HTTP: read actions project its virtual hosts and their instances
 * into view models, and write actions pass start, stop, terminate, run-now and schedule commands
 * to individual instances. Read actions split each host's instances into children and
 * non-children. Each non-child becomes a DaemonInfoVM, and the children whose Parent.GUID equals
 * its GUID are nested under it. Every instance projection goes through FillInstanceModel. Command
 * actions look instances up by dictionary key, skip GUIDs they cannot find, await each command in
 * turn, and answer 200 even when nothing was found.
 */
using System.ComponentModel.DataAnnotations;

using Briraria.Platform.Daemon.Controllers.Filters;
using Briraria.Platform.Daemon.Controllers.ViewModels;
using Briraria.Platform.Daemon.Enums;
using Briraria.Platform.Daemon.Extensions;
using Briraria.Platform.Daemon.Interfaces;
using Briraria.Platform.Daemon.Interfaces.Services;
using Briraria.Platform.Daemon.Types;

using Microsoft.AspNetCore.Mvc;

using Swashbuckle.AspNetCore.Annotations;

namespace Briraria.Platform.Daemon.Controllers
{
    /// <summary>
    /// With the [controller]/[action] template each action gets its own path, for example
    /// DaemonHost/GetAllDaemonInstances, because ASP.NET drops the Controller suffix from the class
    /// name.
    /// </summary>
    [ApiController]
    [PascalCaseFilter]
    [Route("[controller]/[action]")]
    public class DaemonHostController : ControllerBase
    {
        /// <summary>
        /// Used only to log instance GUIDs that could not be resolved on the requested virtual
        /// host.
        /// </summary>
        private ILogger<DaemonHostController> _logger;
        /// <summary>
        /// Holds all state the controller works with: the host config, the virtual hosts keyed by
        /// id, registered types, the host cancellation token and the host instance data.
        /// </summary>
        private IDaemonHost _daemonHost;
        /// <summary>
        /// Used only by StartDaemonsOnVirtual, to check that stored configurations exist before an
        /// instance is started.
        /// </summary>
        private IDaemonConfigurationService _daemonConfigurationService;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="logger"> Логгер.</param>
        /// <param name="daemonHost">Физический хост наших ФЗ.</param>
        /// <param name="daemonConfigurationService">Сервис для работы с конфигами.</param>
        public DaemonHostController(ILogger<DaemonHostController> logger, IDaemonHost daemonHost, IDaemonConfigurationService daemonConfigurationService)
        {
            // The controller keeps no state of its own, so every request reads the current
            // contents of the daemon host.
            _logger = logger;
            _daemonHost = daemonHost;
            _daemonConfigurationService = daemonConfigurationService;
        }

        /// <summary>
        /// Получить информацию о физическом хосте.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение конфигурации физического хоста ФЗ")]
        public DaemonHostConfig GetDaemonHostConfig()
        {
            return _daemonHost.Config;
        }

        /// <summary>
        /// Метод получения ISN всех виртуальных хостов данного физического хоста
        /// </summary>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение списка ISN виртуальных хостов, привязанных к физическому")]
        public IEnumerable<long> GetVirtualHostsId()
        {
            // Returns the dictionary keys, while the lookups by SingleOrDefault in the read
            // actions compare each host's Id property instead.
            return _daemonHost.VirtualHosts.Keys;
        }

        /// <summary>
        /// Получить список инстансов ФЗ на виртуальном хосте по его ISN.
        /// </summary>
        /// <param name="virtHostId">Isn виртуального хоста к которому привязаны инстансы ФЗ.</param>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение списка инстансов ФЗ на виртуальном хосте по ISN виртуального хоста")]
        public ActionResult<List<DaemonInfoVM>> GetAllDaemonInstancesByVirtual([FromQuery] long virtHostId)
        {
            // A miss gives the default KeyValuePair, whose Value is null, and the next check turns
            // that into 404. SingleOrDefault throws if two virtual hosts report the same Id.
            var virt = _daemonHost.VirtualHosts.SingleOrDefault(vh => vh.Value.Id == virtHostId);

            if (virt.Value == null)
            {
                return NotFound();
            }

            var allInstances = virt.Value.Instances;

            // An existing host with no instances also gives 404 here, unlike the list variant,
            // which just adds nothing for such a host.
            if (allInstances == null || !allInstances.Any())
            {
                return NotFound();
            }

            // Both queries are deferred. childrenDaemons is enumerated again for each top-level
            // instance, so the cost grows with the product of parent and child counts.
            var daemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind != DaemonKindType.Child);
            var childrenDaemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind == DaemonKindType.Child);

            var vInstancesWithChildren = new List<DaemonInfoVM>();

            foreach (var vInstance in daemons)
            {
                var info = vInstance.Value.VirtualInstance.Info;

                var infoModel = new DaemonInfoVM();

                infoModel.DaemonInstance = FillInstanceModel(virt, vInstance, info, virtHostId);

                // A child is attached only to a non-child instance on the same virtual host whose
                // GUID matches its Parent.GUID. A child whose parent is not such an instance
                // appears nowhere in the result.
                var children = childrenDaemons.Where(c => c.Value.Parent.GUID == vInstance.Value.GUID);

                if (children.Any())
                {
                    // The list is created only when children exist, so a parent without children
                    // keeps whatever DaemonChildrenInstances defaults to in DaemonInfoVM.
                    infoModel.DaemonChildrenInstances = new List<DaemonInstanceModel>();

                    foreach (var item in children)
                    {
                        var infoChildren = item.Value.VirtualInstance.Info;

                        infoModel.DaemonChildrenInstances.Add(FillInstanceModel(virt, item, infoChildren, virtHostId));
                    }
                }

                vInstancesWithChildren.Add(infoModel);
            }

            return vInstancesWithChildren;
        }

        /// <summary>
        /// Получить список инстансов ФЗ нескольких виртуальных хостов по их ISN.
        /// </summary>
        /// <param name="virtHostIds">Isn виртуальных хостов к которым привязаны инстансы ФЗ.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Получение списка инстансов ФЗ с нескольких виртуальных хостов по их ISN")]
        public ActionResult<List<DaemonInfoVM>> GetAllDaemonInstancesByListVirtuals([FromBody] List<long> virtHostIds)
        {
            // Results from all requested hosts go into one flat list, and nothing in the entries
            // shows which host they came from except VirtualHostInstanceId inside each model.
            var vInstancesWithChildren = new List<DaemonInfoVM>();

            // Ids that match no host, and hosts with no instances, are skipped silently, so the
            // call answers 200 with an empty list if nothing matches. A repeated id adds its
            // instances twice.
            foreach(var id in virtHostIds)
            {
                var virt = _daemonHost.VirtualHosts.SingleOrDefault(vh => vh.Value.Id == id);

                if (virt.Value != null)
                {
                    var allInstances = virt.Value.Instances;

                    if (allInstances is not null && allInstances.Any())
                    {
                        var daemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind != DaemonKindType.Child);
                        var childrenDaemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind == DaemonKindType.Child);

                        foreach (var vInstance in daemons)
                        {
                            var info = vInstance.Value.VirtualInstance.Info;

                            var infoModel = new DaemonInfoVM();

                            // The loop id is passed as the host id, and it equals virt.Value.Id
                            // because the host was matched on that property.
                            infoModel.DaemonInstance = FillInstanceModel(virt, vInstance, info, id);

                            var children = childrenDaemons.Where(c => c.Value.Parent.GUID == vInstance.Value.GUID);

                            if (children.Any())
                            {
                                infoModel.DaemonChildrenInstances = new List<DaemonInstanceModel>();

                                foreach (var item in children)
                                {
                                    var infoChildren = item.Value.VirtualInstance.Info;

                                    infoModel.DaemonChildrenInstances.Add(FillInstanceModel(virt, item, infoChildren, id));
                                }
                            }

                            vInstancesWithChildren.Add(infoModel);
                        }
                    }
                }
            }

            return vInstancesWithChildren;
        }

        /// <summary>
        ///  Получить данные по инстансу ФЗ с виртуального хоста.
        /// </summary>
        /// <param name="virtHostId">Isn виртуального хоста к которому привязан этот инстанс ФЗ.</param>
        /// <param name="instanceGUID">Идентификатор искомого инстанса ФЗ.</param>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение данных по инстансу ФЗ с виртуального хоста")]
        public ActionResult<DaemonInfoVM> GetDaemonInstanceByVirtualAndGUID([FromQuery] long virtHostId, [FromQuery] string instanceGUID)
        {
            var modelToView = new DaemonInfoVM();

            // Like the other read actions, this matches the host on its Id property instead of the
            // dictionary key.
            var virt = _daemonHost.VirtualHosts.SingleOrDefault(vh => vh.Value.Id == virtHostId);

            if (virt.Value == null)
            {
                return NotFound();
            }

            // The instance is matched on its GUID property, not on the dictionary key.
            // SingleOrDefault throws if two instances on the host share a GUID.
            var vInstance = virt.Value.Instances.SingleOrDefault(di => di.Value.GUID == instanceGUID);

            if (vInstance.Value == null)
            {
                return NotFound();
            }

            var info = vInstance.Value.VirtualInstance.Info;

            // Only DaemonInstance is filled. Children of the instance are not looked up, even if
            // it has some.
            modelToView.DaemonInstance = FillInstanceModel(virt, vInstance, info, virtHostId);

            return modelToView;
        }

        /// <summary>
        /// Получение данных по всем инстансам ФЗ с физического хоста.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение данных по всем инстансам ФЗ с физического хоста")]
        public ActionResult<List<DaemonInfoVM>> GetAllDaemonInstances()
        {
            var vInstancesWithChildren = new List<DaemonInfoVM>();

            // Walks every virtual host without the null or empty checks of the other read actions,
            // so every host must expose a non-null Instances collection.
            foreach (var virt in _daemonHost.VirtualHosts)
            {
                var allInstances = virt.Value.Instances;

                var daemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind != DaemonKindType.Child);
                var childrenDaemons = allInstances.Where(v => v.Value.VirtualInstance.Info.Kind == DaemonKindType.Child);

                foreach (var vInstance in daemons)
                {
                    var info = vInstance.Value.VirtualInstance.Info;

                    var infoModel = new DaemonInfoVM();

                    // The host's own Id property is passed as the virtual host id, so the value
                    // matches what the by-id actions would report.
                    infoModel.DaemonInstance = FillInstanceModel(virt, vInstance, info, virt.Value.Id);

                    var children = childrenDaemons.Where(c => c.Value.Parent.GUID == vInstance.Value.GUID);

                    if (children.Any())
                    {
                        infoModel.DaemonChildrenInstances = new List<DaemonInstanceModel>();

                        foreach (var item in children)
                        {
                            var infoChildren = item.Value.VirtualInstance.Info;

                            infoModel.DaemonChildrenInstances.Add(FillInstanceModel(virt, item, infoChildren, virt.Value.Id));
                        }
                    }
                    vInstancesWithChildren.Add(infoModel);
                }
            }

            return vInstancesWithChildren;
        }

        /// <summary>
        /// Получить все типы ФЗ данного хоста.
        /// </summary>
        [HttpGet]
        [SwaggerOperation(Summary = "Получение всех типов ФЗ данного хоста")]
        public ActionResult<IEnumerable<TypeInfoVM>> GetAllDaemonsTypes()
        {
            // Ok wraps the converted types, and the GetViewModel extension does the conversion to
            // TypeInfoVM.
            return Ok(_daemonHost.Types.GetViewModel());
        }

        /// <summary>
        /// Перезагрузить все виртуальные хосты хоста.
        /// </summary>
        [HttpPost]
        [SwaggerOperation(Summary = "Перезагрузка всех виртуальных хостов текущего физического")]
        public IActionResult ReloadAllHosts()
        {
            // The call is synchronous, so the 200 response is sent only after the host's reload
            // returns.
            _daemonHost.ReloadAllHosts();

            return Ok();
        }

        /// <summary>
        /// Остановить фоновые задачи на виртуальном хосте.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="instancesGUID">Список GUID экземпляров, которые нужно остановить.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Остановить фоновые задачи на виртуальном хосте")]
        public async Task<IActionResult> StopDaemonsOnVirtual([FromQuery] long virtualId, [FromBody] List<string> instancesGUID)
        {
            // GUIDs are handled one at a time, and each stop is awaited before the next lookup. An
            // exception from one instance ends the request, and the GUIDs after it are not
            // processed.
            foreach (var iGUID in instancesGUID)
            {
                // Each step of the chain yields null on a miss, so an unknown virtualId and an
                // unknown GUID land in the same not-found branch. Here the host is looked up by
                // dictionary key, not by its Id property.
                var instanceInfo = _daemonHost.VirtualHosts?.GetValueOrDefault(virtualId)?.Instances?.GetValueOrDefault(iGUID);

                if(instanceInfo == null)
                {
                    _logger.LogInformation("Экземпляр ФЗ с указанными параметрами не найден");

                    continue;
                }

                // Only Running and Waiting instances are told to stop. Instances in any other
                // state are left alone without a log entry.
                if (instanceInfo.DaemonState == DaemonState.Running || instanceInfo.DaemonState == DaemonState.Waiting)
                {
                    await instanceInfo.Instance.StopDaemonAsync();
                }
            }

            return Ok();
        }

        /// <summary>
        /// Запустить фоновые задачи на виртуальном хосте.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="instancesGUID">Список GUID экземпляров, которые нужно запустить.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Запустить фоновые задачи на виртуальном хосте")]
        public async Task<IActionResult> StartDaemonsOnVirtual([FromQuery] long virtualId, [FromBody] List<string> instancesGUID)
        {
            // Started instances get the daemon host's token, not the request's, so ending the HTTP
            // request does not cancel them.
            var ct = _daemonHost.CancellationToken;

            foreach (var iGUID in instancesGUID)
            {
                var instanceInfo = _daemonHost.VirtualHosts?.GetValueOrDefault(virtualId)?.Instances?.GetValueOrDefault(iGUID);

                if (instanceInfo == null)
                {
                    _logger.LogInformation("Экземпляр ФЗ с указанными параметрами не найден");

                    continue;
                }

                var jobConfigType = instanceInfo.VirtualInstance.Info.JobConfigurationType;
                var defaultConfigType = instanceInfo.VirtualInstance.Info.DefaultConfigurationType;

                // An instance can be started only from Stopped, Error, Initialized or Finished.
                // Any other state, for example Running, leaves haveConfig false and the instance
                // is skipped without a log entry.
                var haveConfig = instanceInfo.DaemonState == DaemonState.Stopped ||
                                 instanceInfo.DaemonState == DaemonState.Error ||
                                 instanceInfo.DaemonState == DaemonState.Initialized ||
                                 instanceInfo.DaemonState == DaemonState.Finished;

                if (haveConfig)
                {
                    // AutoConfig types pass at once and need no stored configuration.
                    haveConfig = instanceInfo.VirtualInstance.Info.DaemonConfigType == DaemonConfigType.AutoConfig;

                    if (!haveConfig)
                    {
                        // If the type has a job configuration type, a stored configuration must
                        // exist for the instance's ConfigProfile. For example, a non-AutoConfig
                        // Stopped instance whose profile has no stored job config is skipped and
                        // the default config is never queried.
                        haveConfig = jobConfigType == null ||
                                     await _daemonConfigurationService.GetDaemonInstanceConfig(jobConfigType,
                                         instanceInfo.VirtualInstance.ConfigProfile) != null;

                        if (haveConfig)
                        {
                            // Checked only after the job config check passed. When a default
                            // configuration type exists, it is looked up under the fixed profile
                            // name Default, whatever the instance's own profile is.
                            haveConfig = defaultConfigType == null ||
                                         await _daemonConfigurationService.GetDaemonInstanceConfig(defaultConfigType, "Default") != null;

                        }
                    }
                }

                // Instances that fail any check are skipped without a log entry, and the action
                // still answers 200.
                if (haveConfig)
                {
                    await instanceInfo.Instance.StartDaemonAsync(ct);
                }
            }

            return Ok();
        }

        /// <summary>
        /// Прервать выполнение фоновых задач на виртуальном хосте.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="instancesGUID">Список GUID экземпляров, которые нужно принудительно остановить.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Прервать выполнение фоновых задач на виртуальном хосте")]
        public async Task<IActionResult> TerminateDaemonsOnVirtual([FromQuery] long virtualId, [FromBody] List<string> instancesGUID)
        {
            foreach (var iGUID in instancesGUID)
            {
                var instanceInfo = _daemonHost.VirtualHosts?.GetValueOrDefault(virtualId)?.Instances?.GetValueOrDefault(iGUID);

                if (instanceInfo == null)
                {
                    _logger.LogInformation("Экземпляр ФЗ с указанными параметрами не найден");

                    continue;
                }

                // Unlike stop, no state check is done: terminate is sent to every instance that
                // was found, in whatever state it is in.
                await instanceInfo.Instance.TerminateDaemonAsync();
            }

            return Ok();
        }

        /// <summary>
        /// Выполнить сейчас фоновые задачи на виртуальном хосте.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="instancesGUID">Список GUID экземпляров, которые нужно запустить прямо сейчас.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Выполнить сейчас фоновые задачи на виртуальном хосте")]
        public async Task<IActionResult> RunNowDaemonsOnVirtual([FromQuery] long virtualId, [FromBody] List<string> instancesGUID)
        {
            foreach (var iGUID in instancesGUID)
            {
                var instanceInfo = _daemonHost.VirtualHosts?.GetValueOrDefault(virtualId)?.Instances?.GetValueOrDefault(iGUID);

                if (instanceInfo == null)
                {
                    _logger.LogInformation("Экземпляр ФЗ с указанными параметрами не найден");

                    continue;
                }

                // No state or configuration check is done, unlike the start action. Each found
                // instance is asked to run now, one after another.
                await instanceInfo.Instance.RunNowDaemonAsync();
            }

            return Ok();
        }

        /// <summary>
        /// Пересчитывает время запуска ФЗ с Schedule конфигурацией.
        /// </summary>
        /// <param name="instancesSchedule">Информация о запускаемых ФЗ и настройках.</param>
        [HttpPost]
        [SwaggerOperation(Summary = "Пересчитывает время запуска фз по расписанию")]
        public async Task<IActionResult> SetScheduleNextLaunchTime([FromBody] DaemonInstancesShedule instancesSchedule)
        {
            // No virtual host id is given, so each GUID is looked up across all virtual hosts.
            foreach (var instanceGuid in instancesSchedule.InstancesGuids)
            {
                // The first virtual host whose Instances dictionary contains the GUID as a key is
                // used, and a GUID found on no host is skipped without logging.
                var virtualHost = _daemonHost.VirtualHosts.FirstOrDefault(v => v.Value.Instances.ContainsKey(instanceGuid));

                if (virtualHost.Value != null)
                {
                    var daemonInfo = virtualHost.Value.Instances[instanceGuid];

                    // Only Schedule instances take the new schedule. Other kinds are ignored, and
                    // the same Schedule value goes to every matching instance.
                    if (daemonInfo.VirtualInstance.Info.Kind == DaemonKindType.Schedule)
                    {
                        await daemonInfo.Instance.SetScheduleNextLaunchTimeAsync(instancesSchedule.Schedule);
                    }
                }
            }

            return Ok();
        }

        /// <summary>
        /// Выполнить остановку физического хоста.
        /// </summary>
        [HttpPost]
        [SwaggerOperation(Summary = "Остановить физический хост")]
        public async Task<IActionResult> StopDaemonHost()
        {
            // The host stop is awaited, so the 200 response comes only after StopHost completes.
            await _daemonHost.StopHost();

            return Ok();
        }

        /// <summary>
        /// Получить Setup конфигурацию фоновой задачи с типами конфигурации заданного виртуального хоста.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="typeName">Имя типа фоновой задачи.</param>
        [HttpGet]
        [SwaggerOperation(Summary = "Получить Setup конфигурацию ФЗ с типами конфигурации с виртуального хоста")]
        public ActionResult<DaemonSetupConfigVM> GetDaemonSetupConfigByTypeName(long virtualId, string typeName)
        {
            // An unknown virtualId gives 404. The type is resolved through the first instance of
            // that type on the host. A type with no instance there gives 404 even if the host
            // knows the type.
            var instanceInfo = _daemonHost.VirtualHosts.GetValueOrDefault(virtualId)?.Instances.FirstOrDefault(d => d.Value.VirtualInstance.Info.Type.FullName == typeName).Value;

            // Covers both an unknown virtualId, where the null-conditional yields null, and a type
            // with no instance, where the default pair's Value is null.
            if (instanceInfo == null)
            {
                return NotFound();
            }

            var info = instanceInfo.VirtualInstance.Info;

            // The indexer cannot miss here, because the lookup above already found the host under
            // this key.
            var setupStr = _daemonHost.VirtualHosts[virtualId].GetSetupConfig(info.Type);

            // The two type names stay null when the task type has no default or no job
            // configuration type.
            return new DaemonSetupConfigVM
            {
                SetupConfig = setupStr,
                DefaultConfigTypeName = info.DefaultConfigurationType?.FullName,
                JobConfigTypeName = info.JobConfigurationType?.FullName
            };
        }

        /// <summary>
        /// Получить пользовательскую UserSetup конфигурацию фоновой задачи с типами конфигурации заданного виртуального хоста.
        /// </summary>
        /// <param name="virtualId">ISN виртуального хоста.</param>
        /// <param name="typeName">Имя типа фоновой задачи.</param>
        [HttpGet]
        [SwaggerOperation(Summary = "Получить пользовательскую UserSetup конфигурацию ФЗ с типами конфигурации с виртуального хоста")]
        public ActionResult<DaemonSetupConfigVM> GetDaemonUserSetupConfigByTypeName(long virtualId, string typeName)
        {
            // Same lookup rules as the Setup action: an unknown virtualId, or a type with no
            // instance on the host, gives 404.
            var instanceInfo = _daemonHost.VirtualHosts.GetValueOrDefault(virtualId)?.Instances.FirstOrDefault(d => d.Value.VirtualInstance.Info.Type.FullName == typeName).Value;

            if (instanceInfo == null)
            {
                return NotFound();
            }

            var info = instanceInfo.VirtualInstance.Info;

            // The host resolves the UserSetup string from the task type taken from the found
            // instance.
            var setupStr = _daemonHost.VirtualHosts[virtualId].GetUserSetupConfig(info.Type);

            // Only SetupConfig is filled. The two configuration type names are left at their
            // defaults, unlike the Setup action.
            return new DaemonSetupConfigVM
            {
                SetupConfig = setupStr
            };
        }

        /// <summary>
        /// Копирование данных в модель отображения инстанса.
        /// </summary>
        /// <param name="virt"> информация о виртуальном хосте.</param>
        /// <param name="vInstance">Информация о фоновой задаче на виртуальном хосте.</param>
        /// <param name="info"> Информация о фоновой задаче.</param>
        /// <param name="virtHostId"> ISN виртуального хоста.</param>
        private DaemonInstanceModel FillInstanceModel(KeyValuePair<long, IVirtualHost> virt, KeyValuePair<string, DaemonInstanceInfo> vInstance, TypeInfo info, long virtHostId)
        {
            // The model mixes three sources: type-level data from info, per-instance runtime data
            // from vInstance.Value, and host-wide identity from _daemonHost.HostInstance. GUID
            // comes from the dictionary key, while the read actions match instances on Value.GUID.
            // The HostInstance fields and HostInstanceIsn come from the daemon host, not from the
            // virtual host, so they are the same in every model of a response.
            return new DaemonInstanceModel
            {
                GUID = vInstance.Key,
                DaemonInstanceIsn = vInstance.Value.VirtualInstance.IsnDaemonInstance,
                Name = info.Name,
                DisplayName = vInstance.Value.VirtualInstance.Name,
                TypeName = info.Type.FullName,
                DefaultConfigTypeName = info.DefaultConfigurationType?.FullName,
                JobConfigTypeName = info.JobConfigurationType?.FullName,
                Group = info.Group,
                ConfigProfile = vInstance.Value.VirtualInstance.ConfigProfile,
                DaemonConfigType = info.DaemonConfigType,
                DaemonKind = info.Kind,
                MultiInstanceType = info.MultiInstance,
                DaemonAllowedType = vInstance.Value.VirtualInstance.Allowed,
                DaemonState = vInstance.Value.DaemonState,
                CurrentMessage = vInstance.Value.CurrentMessage,
                ErrorMessage = vInstance.Value.CurrentErrorMessage,
                CreationDate = vInstance.Value.CreationDate,
                NextWorkingDate = vInstance.Value.NextLaunchDate,
                LastWorkingDate = vInstance.Value.LastLaunchDate,
                HostInstanceName = _daemonHost.HostInstance.InstanceName,
                HostInstanceIsn = _daemonHost.HostInstance.IsnAppHostInstance.Value,
                HostComputerName = _daemonHost.HostInstance.ComputerName,
                VirtualHostInstanceId = virtHostId,
                VirtualHostInstanceName = virt.Value.Name,
                BrokerOperationType = info.BrokerOperationType,
                KindObjects = info.KindObjects,
            };
        }
    }
}
