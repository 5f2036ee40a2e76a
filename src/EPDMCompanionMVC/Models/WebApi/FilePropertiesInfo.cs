/*
 * Pairs a file's local path with its vault path.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FilePropertiesInfo
    {
        /// <summary>
        /// Leaves both paths null.
        /// </summary>
        public FilePropertiesInfo()
        {
        }

        public FilePropertiesInfo(string localPath, string vaultPath)
        {
            LocalPath = localPath;
            VaultPath = vaultPath;
        }

        public string LocalPath { get; set; }

        public string VaultPath { get; set; }
    }
}
