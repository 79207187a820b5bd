namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Конфигурация демона с типами его настроек
    /// </summary>
    public class DaemonSetupConfigVM
    {
        public string SetupConfig { get; set; }
        public string DefaultConfigTypeName { get; set; }
        public string JobConfigTypeName { get; set; }
    }
}
