/*
 * A reference node that carries display values keyed by dialog column.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System.Collections.Generic;

    public class FileRefExWithColumns : FileRefEx
    {
        // Refers to Refc_Status, Refc_LockPath, Refc_LockUser, Refc_Quantity options
        public enum DialogCols
        {
            /// <summary>
            /// The members have fixed explicit values, so casting to int yields exactly 2, 5, 6 and
            /// 38.
            /// </summary>
            Refc_Status = 2,
            Refc_LockPath = 5,
            Refc_LockUser = 6,
            Refc_Quantity = 38
        }

        /// <summary>
        /// Each column appears at most once as a key; the dictionary starts empty.
        /// </summary>
        public Dictionary<DialogCols, string> ColumnsAndValues { get; set; } = new Dictionary<DialogCols, string>();
    }
}
