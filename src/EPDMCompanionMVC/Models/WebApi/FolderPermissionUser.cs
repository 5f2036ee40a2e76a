/*
 * A user's membership and folder details for permission checks, defaulting to id -1 and a zero
 * IsMember.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FolderPermissionUser
    {
        public FolderPermissionUser()
        {
            UserName = string.Empty;
            UserId = -1;
            IsMember = 0;
            Folder = new Folder();
        }

        public string UserName { get; set; }

        public int UserId { get; set; }

        public long IsMember { get; set; }

        public Folder Folder { get; set; }
    }
}
