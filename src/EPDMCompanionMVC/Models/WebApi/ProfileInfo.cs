/*
 * A result flag paired with a second flag, both initially false.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class ProfileInfo
    {
        public ProfileInfo()
        {
            Result = false;
            FalseError = false;
        }

        public bool Result { get; set; }
        
        public bool FalseError { get; set; }
    }
}
