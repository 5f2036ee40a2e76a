namespace EPDMCompanionMVC.Models.WebApi
{
    using EPDMCompanionMVC.Models.WebApi;
    using System.Collections.Generic;

    /// <summary>
    /// Column values for files and folders, each list starting empty.
    /// </summary>
    public class CustomColInfo
    {
        public CustomColInfo()
        {
            ColumnSetData = new ColSetData();
            ColValuesFiles = new List<ColumnValuePair>();
            ColValuesFolders = new List<ColumnValuePair>();
        }

        // Column set that was applied when snapshot was created
        public ColSetData ColumnSetData { get; set; }

        // List of column info object where each object is 
        // Ordered as column number and contain array of values as column rows and type of value
        // Array of values of column and type of values of IVariableColumnInfo6
        public List<ColumnValuePair> ColValuesFiles { get; set; }

        // List of column info object where each object is
        // Ordered as column number and contain array of values as column rows and type of value
        // Array of values of column and type of values of IVariableColumnInfo6
        public List<ColumnValuePair> ColValuesFolders { get; set; }
    }

    // Value of column, we can get list of this values as list of IVariableColumnInfo6 types
    // so we impossible to provide simple structure to pass as service object
    public class ColumnValuePair
    {
        /// <summary>
        /// ObjectId tells which file or folder row the values belong to.
        /// </summary>
        public int ObjectId { get; set; }

        public List<string> Values { get; set; } = new List<string>();
    }
}
