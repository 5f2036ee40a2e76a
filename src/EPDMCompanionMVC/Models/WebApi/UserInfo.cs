/*
 * A user's id and name, holding -1 and an empty name until set.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserInfo
    {
        public UserInfo()
        {
            UserName = string.Empty;
            UserId = -1;
        }

        public string UserName { get; set; }

        public int UserId { get; set; }
    }
}
