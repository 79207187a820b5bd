namespace Briraria.Platform.Daemon.Enums;

/// <summary>
/// Тип управления конфигруацией Демона
/// </summary>
public enum DaemonConfigType
{
    /// <summary>
    /// Пользовательский режим. Управление с помощью пользовательского интерфейса <see cref="Controllers.SettingsViewController"/>
    /// </summary>
    UserConfig,

    /// <summary>
    /// Автоматическое управление с помощью метода трансфоммации типов из автоматического пользовательского интерфейса <see cref="Services.AutoDaemonConfigurationService"/>
    /// </summary>
    AutoConfig,
}
