/*
 * A group's id and name, holding -1 and an empty name until set.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class GroupInfo
    {
        public GroupInfo()
        {
            GroupId = -1;
            GroupName = string.Empty;
        }

        public int GroupId { get; set; }

        public string GroupName { get; set; }
    }
}
