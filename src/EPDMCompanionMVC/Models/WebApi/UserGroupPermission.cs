/*
 * Combines user-side and group-side permissions, both created empty.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserGroupPermission
    {
        public UserGroupPermission()
        {
            UserPermission = new UserPermission();
            GroupPermission = new GroupPermission();
        }

        public UserPermission UserPermission { get; set; }

        public GroupPermission GroupPermission { get; set; }
    }
}
