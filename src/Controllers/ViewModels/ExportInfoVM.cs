using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Параметры выгрузки информации о демонах
    /// </summary>
    public class ExportInfoVM
    {
        public List<VirtualHostInfo> VirtualHosts { get; set; } = new();
        public List<DaemonTypeInfo> Daemons { get; set; } = new();
        /// <summary>
        /// Выгружать ли настройки демонов
        /// </summary>
        public bool UseDaemonSettings { get; set; }
        public ExportFormat ExportFormat { get; set; }
    }

    /// <summary>
    /// Виртуальный хост и его хост-инстансы для выгрузки
    /// </summary>
    public class VirtualHostInfo
    {
        public long VirtualHostId { get; set; }
        public List<long> AppHostsId { get; set; } = new();
    }

    /// <summary>
    /// Тип демона и его профили конфигурации для выгрузки
    /// </summary>
    public class DaemonTypeInfo
    {
        public string TypeName { get; set; }
        public List<string> Profiles { get; set; } = new();
    }
}
