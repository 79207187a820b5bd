using System.Collections.Concurrent;
using System.Collections.Generic;

using Briraria.Platform.Daemon.Types;

namespace Briraria.Platform.Daemon.Containers
{
    /// <summary>
    /// Контейнер ошибок хоста
    /// </summary>
    public class BaseErrorContainer
    {
        private readonly ConcurrentQueue<ErrorsContainerModel> _errors = new();

        /// <summary>
        /// Сохранять ли ошибки; пока false, новые ошибки не сохраняются
        /// </summary>
        public bool NeedStoreErrors { get; set; } = true;

        /// <summary>
        /// Сохраненные ошибки
        /// </summary>
        public IEnumerable<ErrorsContainerModel> Errors => _errors;

        public void AddError(ErrorsContainerModel error)
        {
            if (NeedStoreErrors)
            {
                _errors.Enqueue(error);
            }
        }
    }
}
