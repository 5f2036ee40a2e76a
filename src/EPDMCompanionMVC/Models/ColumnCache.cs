/*
 * Two integer-keyed maps of width strings, one for columns and one for relation columns; the
 * constructor creates both empty, so neither starts out null.
 */
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    public class ColumnCache
    {
        public ColumnCache()
        {
            ColumnWidths = new Dictionary<int, string>();
            RelationColumnWidths = new Dictionary<int, string>();
        }

        public Dictionary<int, string> ColumnWidths { get; set; }

        public Dictionary<int, string> RelationColumnWidths { get; set; }
    }
}
