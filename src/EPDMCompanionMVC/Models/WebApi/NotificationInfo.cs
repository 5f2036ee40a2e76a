/*
 * Lists the users to notify about one folder, starting with folder -1 and no users.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class NotificationInfo
    {
        public NotificationInfo()
        {
            FolderId = -1;
            Users = new List<UserInfo>();
        }

        public int FolderId { get; set; }

        public List<UserInfo> Users { get; set; }
    }
}
