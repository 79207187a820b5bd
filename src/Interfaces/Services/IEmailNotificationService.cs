using System.Threading.Tasks;

namespace Briraria.Platform.Daemon.Interfaces.Services
{
    /// <summary>
    /// Sends a message for a virtual host and host and returns a result string.
    /// </summary>
    public interface IEmailNotificationService
    {
        /// <summary>
        /// Отправка сообщения
        /// </summary>
        /// <param name="vHostId">ИСН виртуального хоста</param>
        /// <param name="message">Сообщение</param>
        Task<string> SendNotificationAsync(long vHostId, string hostName, string message);
    }
}
