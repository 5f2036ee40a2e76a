using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// A dropped folder tree: its files and how the tree is placed in the vault.
    /// </summary>
    public class UploadFolderParams
    {
        public List<UploadParam> files { get; set; } = new List<UploadParam>();

        public bool incTopLevelFolder { get; set; }

        public bool reCreateTree { get; set; }

        public string topLevelFolderName { get; set; }
    }
}
