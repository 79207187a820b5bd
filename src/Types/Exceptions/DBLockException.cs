using System;
using System.Runtime.Serialization;

namespace Briraria.Platform.Daemon.Types.Exceptions
{
    /// <summary>
    /// Исключение означает что не существует соединения с БД, но демон должен продолжить работу в режиме ожидания пока БД не станет доступной
    /// </summary>
    public class DBLockException : Exception
    {
        /// <summary>
        /// Signals that the daemon should wait for the database to return rather than fail.
        /// </summary>
        public DBLockException()
        {
        }

        public DBLockException(string message) : base(message)
        {
        }

        public DBLockException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Serialization constructor kept for binary serialization of the exception.
        /// </summary>
        protected DBLockException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
