/*
 * Collects folder and state permissions on the group side.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class GroupPermission
    {
        public GroupPermission()
        {
            GroupFolderPermission = new List<UserGroupFolderPermission>();
            UserFolderPermission = new List<FolderPermissionUser>();
            UserGroupStatePermission = new List<StatePermission>();
        }

        /// <summary>
        /// The first two lists use different element types, UserGroupFolderPermission and
        /// FolderPermissionUser, despite similar names; all three start empty so callers can add
        /// without null checks.
        /// </summary>
        public List<UserGroupFolderPermission> GroupFolderPermission { get; set; }

        public List<FolderPermissionUser> UserFolderPermission { get; set; }

        public List<StatePermission> UserGroupStatePermission { get; set; }
    }
}
