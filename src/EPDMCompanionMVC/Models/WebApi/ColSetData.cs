using System.Collections.Generic;
using System.Web;

namespace EPDMCompanionMVC.Models.WebApi
{
    /// <summary>
    /// Column set with sort settings; Columns starts empty.
    /// </summary>
    public class ColSetData
    {
        // Basically that is SetName of IEdmDynamicListControl6 interface
        // Instead of pass ColSet object we will use SetName of IEdmDynamicListControl6 interface
        // And return this object
        public ColSetData()
        {
            Columns = new List<ColInfo>();
            SortColIndex = 0;
            SortOrder = 0;
            ColSetName = string.Empty;
            LocalizeDefCols = 0;
        }

        public List<ColInfo> Columns { get; set; }

        public int SortColIndex { get; set; }

        public int SortOrder { get; set; }

        public string ColSetName { get; set; }

        public int LocalizeDefCols { get; set; }
    }
}
