/*
 * Extra version details: state, workflow, category, replication and branches.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class VersionInfoExtended
    {
        /// <summary>
        /// These are public fields, not properties, with StateId -1 and empty strings.
        /// </summary>
        public int StateId = -1;
        public string State = string.Empty;
        public string Workflow = string.Empty;
        public string Category = string.Empty;
        public string ReplicatedTo = string.Empty;
        public string Branches = string.Empty;
    }

}
