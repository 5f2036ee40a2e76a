/*
 * A folder with its name and parent id; ParentFolderId defaults to 0, not -1.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FolderInfo
    {
        public FolderInfo()
        {
            Folder = new Folder();
            FolderName = string.Empty;
            ParentFolderId = 0;
        }

        public Folder Folder { get; set; }

        public string FolderName { get; set; }

        public int ParentFolderId { get; set; }
    }
}
