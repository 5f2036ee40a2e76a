/*
 * A state's read-file-contents permission value, starting at id -1, an empty name and 0.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class StatePermission
    {
        public StatePermission()
        {
            StateName = string.Empty;
            StateId = -1;
            ReadFileContents = 0;
        }

        public string StateName { get; set; }

        public int StateId { get; set; }

        public int ReadFileContents { get; set; }
    }
}
