/*
 * Splits a vault column array into the columns to display and a descriptor for every input column.
 * The constructor runs FilterColumns once. The first column of each StandardColumns type is
 * recorded as hidden, and later duplicates are kept as visible. Sort keys are assigned and
 * HasVisibleStandardColumns is set. FilteredColumns holds only the visible columns, while
 * ColumnSet keeps one entry per input column in input order.
 */
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Services.Search;
using System;
using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    public class CustomColumnSet
    {
        /// <summary>
        /// Becomes true when a repeated standard column or any custom standard column is kept
        /// visible. It stays false for an empty array.
        /// </summary>
        public bool HasVisibleStandardColumns = false;
        public EdmListCol[] FilteredColumns;
        public List<VisibleColumn> ColumnSet;

        /// <summary>
        /// ColumnIndex is the position in the input array, not in FilteredColumns. Hidden entries
        /// keep ColumnIndex 0 and a null SortKey.
        /// </summary>
        public class VisibleColumn
        {
            public EdmListCol Column;
            public string SortKey;
            public bool Visible;
            public Int32 ColumnIndex;
        }

        public CustomColumnSet(EdmListCol[] columns)
        {
            FilterColumns(columns);
        }

        private void FilterColumns(EdmListCol[] columns)
        {
            var result = new List<EdmListCol>();
            var standardColumnOnly = new List<EdmListCol>();
            var columnSet = new List<VisibleColumn>();
            int columnIndex = 0;
            foreach (var column in columns)
            {
                // Example: the input [Name, Name, Size] yields the first Name hidden, the second
                // Name visible with index 1, and Size hidden. FilteredColumns is [Name] and
                // HasVisibleStandardColumns is true.
                if (Column.IsStandardColumn(column))
                {
                    //=============================================
                    // Store 1 instance of all standard columns/s
                    /// This fixes a boggus behavior of "Search in WEB2" that is ignoring most of the columns and set the same little set for each
                    if (standardColumnOnly.FindIndex(d => column.meColType == d.meColType) == -1)
                    {
                        standardColumnOnly.Add(column);
                        columnSet.Add(new VisibleColumn() { Column = column, Visible=false});
                    }
                    //=============================================
                    else
                    {
                        result.Add(column);
                        columnSet.Add(new VisibleColumn() { Column = column, Visible = true, SortKey = column.mbsCaption, ColumnIndex = columnIndex, });
                        HasVisibleStandardColumns = true;
                    }
                }
                else
                {
                    // The sort key defaults to the caption. The three custom standard types get
                    // fixed keys instead, so their keys do not change with the caption text.
                    string sortKey = column.mbsCaption;
                    switch (column.meColType)
                    {
                        case (EdmColType)Column.CustomStandardColumns.CheckedOutIn:
                            sortKey = "CheckedOutIn";
                            break;
                        case (EdmColType)Column.CustomStandardColumns.FileType:
                            sortKey = "FileType";
                            break;
                        case (EdmColType)Column.CustomStandardColumns.Category:
                            sortKey = "Category";
                            break;
                    }
                    if (Column.IsCustomStandardColumn(column))
                    {
                        HasVisibleStandardColumns = true;
                    }
                    result.Add(column);
                    columnSet.Add(new VisibleColumn() { Column = column, Visible = true, SortKey = sortKey, ColumnIndex = columnIndex});
                }
                // Incremented for every column, hidden or visible, so the indexes stay aligned
                // with the input array.
                columnIndex++;
            }
            this.FilteredColumns = result.ToArray();
            this.ColumnSet = columnSet;
        }
    }
}
