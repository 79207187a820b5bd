/*
 * Exposes a schedule setting that can be set only while the object is being initialized.
 */
namespace Briraria.Platform.Daemon.Interfaces
{
    public interface IDaemonScheduleCfg
    {
        public string UseDaemonSchedule { get; init; }
    }
}
