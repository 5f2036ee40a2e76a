/*
 * A user with full name and initials, all created non-null.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserInfoFull
    {
        public UserInfoFull()
        {
            UserInfo = new UserInfo();
            FullName = string.Empty;
            Initials = string.Empty;
        }

        public UserInfo UserInfo { get; set; }

        public string FullName { get; set; }

        public string Initials { get; set; }
    }
}
