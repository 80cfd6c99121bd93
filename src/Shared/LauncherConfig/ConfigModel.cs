/*
 * Update server base address and manifest file name, read from the launcher configuration.
 */
namespace Shared.LauncherConfig
{
    public sealed class ConfigModel
    {
        public string UpdatesURL { get; set; }
        public string UpdateFilename { get; set; }
    }
}
