using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    /// <summary>
    /// Интерфейс описывающий версию сервиса
    /// </summary>
    public interface IDaemonTypeVersion : IKeyedEntity
    {
        /// <summary>
        /// Идентификатор версии сервиса
        /// </summary>
        long? IsnDaemonTypeVersion { get; set; }

        /// <summary>
        /// Идентификатор типа сервиса
        /// </summary>
        long IsnDaemonType { get; set; }

        /// <summary>
        /// Версия библиотеки в которой находится сервис (проверяет при запуске, если версии не совпадают - не запускает)
        /// </summary>
        string LibraryVersion { get; set; }

        /// <summary>
        /// Поддерживает ли сервис запуск нескольких экземпляров
        /// </summary>
        MultiInstanceType MultiInstance { get; set; }

        /// <summary>
        /// Действие выполняемое демоном: создание заданий, создание бизнес-процессов и т.п.
        /// </summary>
        string Flags { get; set; }

        /// <summary>
        /// Объекты с которыми работает демон: заказ запасы и т.п.
        /// </summary>
        string KindObjects { get; set; }

        /// <summary>
        /// Тип демона: Системный, задаче, вручную запускаемый
        /// </summary>
        DaemonKindType DaemonKind { get; set; }

        /// <summary>
        /// Parent type of this version; a single type can have many versions, one per library
        /// version.
        /// </summary>
        IDaemonType DaemonType { get; set; }
    }
}
