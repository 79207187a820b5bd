namespace Briraria.Platform.Daemon.Enums;

/// <summary>
/// Тип операций по которым демоны обмениваются информацией 
/// </summary>
public enum BrokerOperationType
{
    /// <summary>
    /// All is 0, so an unset value means every operation type; adding values changes the numbers
    /// only when they are appended at the end.
    /// </summary>
    All,
    /// <summary>
    /// Могут принимать только одну входящую бизнес-операцию одного типа
    /// </summary>
    Single,
    /// <summary>
    /// Могут принимать несколько входящих бизнес-операций разных типов
    /// </summary>
    Multy,
    /// <summary>
    /// Не могут принимать бизнес-операции
    /// </summary>
    None
}
