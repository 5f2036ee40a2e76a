/*
 * Describes one version, revision or label entry for a file, with its size and date.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class FileRevisionInfo
    {
        /// <summary>
        /// InfoType tells which kind the entry is; Text and Revision default to empty strings.
        /// </summary>
        public enum Type
        {
            Version = 0,
            Revision = 1,
            Label = 2
        };
        public string Text { get; set; } = string.Empty;
        public Type InfoType { get; set; }
        public string Revision { get; set; } = string.Empty;
        public int VersionNumber { get; set; }
        public long FileSize { get; set; }
        public DateTime VersionDate { get; set; }
    }
}
