/*
 * Collects folder and state permissions on the user side.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class UserPermission
    {
        public UserPermission()
        {
            UserFolderPermission = new List<UserGroupFolderPermission>();
            GroupFolderPermission = new List<FolderPermissionGroup>();
            UserGroupStatePermission = new List<StatePermission>();
        }

        /// <summary>
        /// UserFolderPermission and GroupFolderPermission have different element types; all three
        /// lists start empty.
        /// </summary>
        public List<UserGroupFolderPermission> UserFolderPermission { get; set; }

        public List<FolderPermissionGroup> GroupFolderPermission { get; set; }

        public List<StatePermission> UserGroupStatePermission { get; set; }
    }
}
