/*
 * Path and cut-list helper values that travel with an extended file record.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class InternalOptions
    {
        public string PhysicalPath { get; set; }

        public string VirtualPath { get; set; }

        public string VirtualParentPath { get; set; }

        public string CutListName { get; set; }
    }
}
