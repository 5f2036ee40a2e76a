/*
 * A user's read-file-contents permission value for one folder.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FolderPermission
    {
        public FolderPermission()
        {
            UserInfo = new UserInfo();
            ReadFileContents = 0;
        }

        public UserInfo UserInfo { get; set; }

        public int ReadFileContents { get; set; }

        /// <summary>
        /// Not set in the constructor, so it defaults to 0 rather than -1.
        /// </summary>
        public int FolderId { get; set; }
    }
}
