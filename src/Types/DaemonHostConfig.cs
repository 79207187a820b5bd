using System;

namespace Briraria.Platform.Daemon.Types;

/// <summary>
/// Настройки домена демонов
/// </summary>
public class DaemonHostConfig
{
    /// <summary>
    /// Состояние домена демонов
    /// </summary>
    public DaemonHostState State { get; set; }

    /// <summary>
    /// Имя хоста, который является владельцем домена
    /// </summary>
    public string HostName { get; set; }

    /// <summary>
    /// ID экземпляра домена, который взял на себя управление
    /// </summary>
    public Guid RunID { get; set; }
}
