using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Controllers.ViewModels
{
    /// <summary>
    /// Экземпляр демона с его дочерними экземплярами
    /// </summary>
    public class DaemonInfoVM
    {
        public DaemonInstanceModel DaemonInstance { get; set; }

        /// <summary>
        /// Дочерние экземпляры; null, когда их нет
        /// </summary>
        public List<DaemonInstanceModel> DaemonChildrenInstances { get; set; }
    }
}
