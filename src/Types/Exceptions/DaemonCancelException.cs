/*
 * Defines the exception type for a forced daemon stop. It has the four standard exception
 * constructors, which pass a message, an inner exception or serialization data on to Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Briraria.Platform.Daemon.Types.Exceptions
{
    /// <summary>
    /// Исключение, которое генерится при нажатии на принудительную остановку демона
    /// </summary>
    public class DaemonCancelException : Exception
    {
        public DaemonCancelException()
        {
        }

        public DaemonCancelException(string message) : base(message)
        {
        }

        public DaemonCancelException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Runs when the exception is rebuilt through the legacy serialization path from
        /// SerializationInfo.
        /// </summary>
        protected DaemonCancelException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
