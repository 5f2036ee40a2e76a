/*
 * A group's membership and folder details for permission checks, defaulting to id -1.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FolderPermissionGroup
    {
        public FolderPermissionGroup()
        {
            GroupName = string.Empty;
            GroupId = -1;
            IsMember = 0;
            Folder = new Folder();
        }

        public string GroupName { get; set; }

        public int GroupId { get; set; }

        /// <summary>
        /// IsMember is held as a long and starts at 0.
        /// </summary>
        public long IsMember { get; set; }

        public Folder Folder { get; set; }
    }
}
