using System.Threading.Tasks;
using System.IO;

using Briraria.Platform.Daemon.Controllers.ViewModels;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Сервис по вызову метода экспорта информации о демонах
    /// </summary>
    public interface IDaemonExportInfoService
    {
        /// <summary>
        /// Вызвать метод для экспорта демонов
        /// </summary>
        /// <param name="data">Параметры экспорта</param>
        Task<MemoryStream> ExportAsync(ExportInfoVM data);
    }
}
