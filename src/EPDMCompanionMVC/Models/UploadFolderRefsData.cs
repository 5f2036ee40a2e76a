using System.Collections.Generic;

namespace EPDMCompanionMVC.Models
{
    /// <summary>
    /// Result of confirming a folder upload, sent to the client as JSON: the tree of files with
    /// their status, and what the folder upload may do.
    /// </summary>
    public class UploadFolderRefsData
    {
        public List<FileListModel> models { get; set; }

        public bool errorInOperation { get; set; }

        public string errorString { get; set; }

        public bool hasBlockingWarning { get; set; }

        public bool hasWarningOrError { get; set; }

        public bool canCreateTopLevelFolder { get; set; }

        public bool incTopLevelFolder { get; set; }

        /// <summary>
        /// Null until the first file sets it.
        /// </summary>
        public string topLevelFolderName { get; set; }
    }
}
