/*
 * A folder paired with a read-file-contents permission value, starting at 0.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserGroupFolderPermission
    {
        public UserGroupFolderPermission()
        {
            Folder = new Folder();
            ReadFileContents = 0;
        }

        public Folder Folder { get; set; }

        public int ReadFileContents { get; set; }
    }
}
