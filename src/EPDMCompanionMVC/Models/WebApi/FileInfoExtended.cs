/*
 * Extends FileInfo with lock, quantity, document type and timestamp details used when files are
 * built from local paths. Each path constructor fills one default and passes on to the
 * five-argument one, which splits the path into name and folder. Equality is inherited, so
 * instances compare by file id and name only.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class FileInfoExtended : FileInfo
    {
        /// <summary>
        /// Sets lock defaults and a quantity of 1; FileTimeStamp stays at its default, and
        /// InternalOptions stays null.
        /// </summary>
        public FileInfoExtended()
        {
            LockedBy = 0;
            LockViewId = Guid.Empty;
            ModifiedDate = DateTime.MinValue;
            Quantity = 1;
            LockProject = 0;
        }

        /// <summary>
        /// The chain fills in an empty name, a quantity of 1, NormalDocument and the current UTC
        /// time, in that order.
        /// </summary>
        public FileInfoExtended(string filePath)
            : this(filePath, string.Empty)
        {
        }

        public FileInfoExtended(string filePath, string fileName)
            : this(filePath, fileName, 1)
        {
        }

        public FileInfoExtended(string filePath, string fileName, int quantity)
            :this(filePath, fileName, quantity, DocumentType.NormalDocument)
        {
        }

        public FileInfoExtended(string filePath, string fileName, int quantity, DocumentType type)
            : this(filePath, fileName, quantity, type, DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Does not chain to the parameterless constructor, so LockProject keeps its default of 0;
        /// File and Folder exist because the base FileInfo constructor runs first.
        /// </summary>
        public FileInfoExtended(string filePath, string fileName, int quantity, DocumentType type, DateTime fileTimeStamp)
        {
            // An empty name falls back to the path's last segment: "C:\v\a.sldprt" gives
            // "a.sldprt" and folder "C:\v"; a bare name yields an empty FolderPath.
            File.FileName = string.IsNullOrEmpty(fileName) ? System.IO.Path.GetFileName(filePath) : fileName;
            Folder.FolderPath = System.IO.Path.GetDirectoryName(filePath);
            LockedBy = 0;
            NewVersion = false;
            LockViewId = Guid.Empty;
            ModifiedDate = fileTimeStamp;
            Quantity = quantity;
            DocumentType = type;
            FileTimeStamp = fileTimeStamp;

            // CutListName takes the passed fileName, so it stays empty even when File.FileName
            // came from the path.
            if (type == DocumentType.CutListItem)
            {
                InternalOptions = new InternalOptions()
                {
                    CutListName = fileName
                };
            }
            else
            {
                InternalOptions = new InternalOptions();
            }
        }

        public int Quantity { get; set; }

        ///< id of the user who locked the file
        public int LockedBy { get; set; }

        public bool NewVersion { get; set; }

        public string VirtualPath { get; set; }

        public DocumentType DocumentType { get; set; }

        ///< id of the view where the file was locked
        public Guid LockViewId { get; set; }

        ///< <b>id</b> of the project (view) where the file is locked
        public int LockProject { get; set; }

        public DateTime ModifiedDate { get; set; }

        public DateTime FileTimeStamp { get; set; }

        // Internal options for better manipulations
        public InternalOptions InternalOptions { get; set; }
    }
}
