using System.Collections.Generic;

namespace Briraria.Platform.Daemon.Types
{
    /// <summary>
    /// Класс предназначен для передачи <see cref="TypeInfo"/> в качестве модуля в <see cref="Hosting.AppBuilding"/>
    /// </summary>
    public class TypeCollection
    {
        /// <summary>
        /// A public field that can be reassigned; it holds whatever sequence was passed in,
        /// including null.
        /// </summary>
        public IEnumerable<TypeInfo> Collection;

        /// <summary>
        /// Wraps the sequence so it can be registered in DI as a distinct singleton type.
        /// </summary>
        public TypeCollection(IEnumerable<TypeInfo> collection)
        {
            Collection = collection;
        }
    }
}
