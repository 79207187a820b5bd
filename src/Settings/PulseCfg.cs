namespace Briraria.Platform.Daemon.Settings.Daemon
{
    /// <summary>
    /// Настройки пульса хостов
    /// </summary>
    public class PulseCfg
    {
        /// <summary>
        /// Время в секундах, после которого молчащий хост считается неактивным
        /// </summary>
        public int Delay { get; set; }
    }
}
