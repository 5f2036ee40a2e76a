/*
 * Carries a file's creation and modification dates as preformatted strings, plus its size.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FileAttributesInfo
    {
        /// <summary>
        /// Leaves both dates null and FileSize at 0.
        /// </summary>
        public FileAttributesInfo()
        {
        }

        public FileAttributesInfo(string creationDate, string modificationDate, long fileSize)
        {
            CreationDate = creationDate;
            ModificationDate = modificationDate;
            FileSize = fileSize;
        }

        public string CreationDate { get; set; }

        public string ModificationDate { get; set; }

        public long FileSize { get; set; }
    }
}
