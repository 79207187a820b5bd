/*
 * Holds the settings for one daemon instance on a virtual host: its key, name, type info,
 * configuration profile and allowed state.
 */
namespace Briraria.Platform.Daemon.Types
{
    public class VirtualInstance
    {
        public long IsnDaemonInstance { get; set; }
        public string Name { get; set; }
        public TypeInfo Info { get; set; }
        public string ConfigProfile { get; set; }
        public AllowedType Allowed { get; set; }
    }
}
