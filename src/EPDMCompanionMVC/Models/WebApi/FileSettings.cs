/*
 * A vault name and its archive server and port.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FileSettings
    {
        public string VaultName { get; set; }

        public string ArchiveServer { get; set; }

        public int ArchivePort { get; set; }
    }
}
