/*
 * One version of a file, with revision, comment, size and date.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class FileVersionInfo
    {
        /// <summary>
        /// VersionNumber -1 and DateTime.MinValue mean no version has been assigned yet.
        /// </summary>
        public FileVersionInfo()
        {
            VersionNumber = -1;
            Revision = string.Empty;
            Comment = string.Empty;
            FileSize = 0;
            VersionDate = DateTime.MinValue;
        }

        public int VersionNumber { get; set; }

        public string Revision { get; set; }

        public string Comment { get; set; }

        public long FileSize { get; set; }

        public DateTime VersionDate { get; set; }
    }
}
