/*
 * Links one host instance to one virtual host, through nullable keys and the matching navigation
 * properties.
 */
using System.ComponentModel.DataAnnotations.Schema;

using Briraria.Platform.Storage;

namespace Briraria.Platform.Daemon
{
    public interface IAppHostAssignedInstance : IKeyedEntity
    {
        long? IsnAppHostVirtual { get; set; }
        long? IsnAppHostInstance { get; set; }
        IAppHostVirtual AppHostVirtual { get; set; }
        IAppHostInstance AppHostInstance { get; set; }
    }
}
