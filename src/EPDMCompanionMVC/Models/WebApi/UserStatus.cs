/*
 * A user id with an indexing flag, starting at -1 and false.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class UserStatus
    {
        public UserStatus()
        {
            UserId = -1;
            IndexingUser = false;
        }

        public int UserId { get; set; }

        public bool IndexingUser { get; set; }
    }
}
