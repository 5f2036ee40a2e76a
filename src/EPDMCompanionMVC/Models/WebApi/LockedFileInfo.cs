/*
 * Records who locked a file, in which folder and domain, and when.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class LockedFileInfo
    {
        /// <summary>
        /// Creates empty sub-objects, so File, Folder and User members can be set at once; Date
        /// starts at DateTime.MinValue.
        /// </summary>
        public LockedFileInfo()
        {
            File = new File();
            Folder = new Folder();
            User = new UserInfo();
            Domain = string.Empty;
            Date = DateTime.MinValue;
        }

        public File File { get; set; }

        public Folder Folder { get; set; }

        public UserInfo User { get; set; }

        public string Domain { get; set; }

        public DateTime Date { get; set; }
    }
}
