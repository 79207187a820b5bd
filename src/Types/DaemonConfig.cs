using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Конфигурация демона
    /// </summary>
    public class DaemonConfig
    {
        /// <summary>
        /// Общие параметры демона
        /// </summary>
        public object CommonParams { get; set; }
        /// <summary>
        /// Параметры заданий
        /// </summary>
        public List<DaemonJobParams> JobParams { get; set; }
       
    }

}
