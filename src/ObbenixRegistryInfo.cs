/*
 * Carries what Program.Main gathers about the installed product from the Obbenix key and the
 * Windows Installer data; later steps read it, and CreateRegistry writes its product fields and
 * Client/Server flags back.
 */
namespace TormeVia
{
    public class ObbenixRegistryInfo
    {
        public string ProductCode { get; set; }
        public string ProductVersion { get; set; }
        public string ProductLanguage { get; set; }
        public string SetupKind { get; set; }
        public string AppPath { get; set; }
        public string ObbenixData { get; set; }
        public bool ExistsInUninstall { get; set; }
        public string LocalPackage { get; set; }
        public string InstallSource { get; set; }
        public string TransformName { get; set; }
        public bool IsClientInstalled { get; set; }
        public bool IsServerInstalled { get; set; }
    }
}
