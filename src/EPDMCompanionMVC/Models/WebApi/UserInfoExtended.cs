/*
 * A user with contact details; the nested UserInfo and every text field start non-null, so members
 * can be read or set without null checks.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserInfoExtended
    {
        public UserInfoExtended()
        {
            UserInfo = new UserInfo();
            Email = string.Empty;
            FullName = string.Empty;
            Initials = string.Empty;
            Phone = string.Empty;
            Cellphone = string.Empty;
        }

        public UserInfo UserInfo { get; set; }

        public string Email { get; set; }
        
        public string FullName { get; set; }
        
        public string Initials { get; set; }

        public string Phone { get; set; }
        
        public string Cellphone { get; set; }
    }
}
