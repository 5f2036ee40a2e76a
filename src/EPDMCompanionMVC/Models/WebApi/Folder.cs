/*
 * A folder's id and path, with -1 and an empty path until set.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class Folder
    {
        public Folder()
        {
            FolderId = -1;
            FolderPath = string.Empty;
        }

        public int FolderId { get; set; }

        public string FolderPath { get; set; }
    }
}
