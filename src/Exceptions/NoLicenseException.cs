/*
 * Plain exception that carries only a message and adds nothing beyond Exception.
 */
using System;

namespace Briraria.Platform.Daemon.Exceptions
{
    public class NoLicenseException : Exception
    {
        #region Constructor

        public NoLicenseException(string message) : base(message)
        {
        }

        #endregion Constructor
    }
}
