/*
 * A standalone staging copy of the extended file record, with its own id-and-name equality rather
 * than an inherited one. Path constructors pass their defaults down to the five-argument one,
 * which first runs the parameterless constructor and then overwrites fields from the path.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    public class FileInfoStageModel
    {
        /// <summary>
        /// Sets every default, including Version 0, quantity 1 and lock values of 0 or empty; the
        /// path constructors depend on this running first.
        /// </summary>
        public FileInfoStageModel()
        {
            File = new File();
            Folder = new Folder();
            Version = 0;
            LockedBy = 0;
            LockViewId = Guid.Empty;
            ModifiedDate = DateTime.MinValue;
            Quantity = 1;
            LockProject = 0;
        }

        /// <summary>
        /// The chain adds an empty name, a quantity of 1, NormalDocument and the current UTC time.
        /// </summary>
        public FileInfoStageModel(string filePath)
            : this(filePath, string.Empty)
        {
        }

        public FileInfoStageModel(string filePath, string fileName)
            : this(filePath, fileName, 1)
        {
        }

        public FileInfoStageModel(string filePath, string fileName, int quantity)
            : this(filePath, fileName, quantity, DocumentType.NormalDocument)
        {
        }

        public FileInfoStageModel(string filePath, string fileName, int quantity, DocumentType type)
            : this(filePath, fileName, quantity, type, DateTime.UtcNow)
        {
        }

        /// <summary>
        /// Chaining to this() creates File and Folder before their members are written below, and
        /// keeps Version at 0.
        /// </summary>
        public FileInfoStageModel(string filePath, string fileName, int quantity, DocumentType type, DateTime fileTimeStamp)
            : this()
        {
            // An empty fileName is replaced by the path's last segment; "C:\v\a.sldprt" gives name
            // "a.sldprt" and folder "C:\v".
            File.FileName = string.IsNullOrEmpty(fileName) ? System.IO.Path.GetFileName(filePath) : fileName;
            Folder.FolderPath = System.IO.Path.GetDirectoryName(filePath);
            LockedBy = 0;
            NewVersion = false;
            LockViewId = Guid.Empty;
            // The timestamp goes only into ModifiedDate, since this class has no FileTimeStamp
            // property.
            ModifiedDate = fileTimeStamp;
            Quantity = quantity;
            DocumentType = type;
        }

        public File File { get; set; }

        public Folder Folder { get; set; }

        public int Version { get; set; }

        public int Quantity { get; set; }

        ///< id of the user who locked the file
        public int LockedBy { get; set; }
        public bool NewVersion { get; set; }
        public DocumentType DocumentType { get; set; }
        ///< id of the view where the file was locked
        public Guid LockViewId { get; set; }
        ///< <b>id</b> of the project (view) where the file is locked
        public int LockProject { get; set; }
        public DateTime ModifiedDate { get; set; }

        /// <summary>
        /// Matches on FileId and FileName only, so quantity, lock and folder differences are
        /// ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            FileInfoStageModel fileInfo = obj as FileInfoStageModel;
            if (fileInfo == null) return false;
            return File.FileId.Equals(fileInfo.File.FileId) &&
                   File.FileName.Equals(fileInfo.File.FileName);
        }

        /// <summary>
        /// Hashes the joined id and name text, so equal objects always share a hash.
        /// </summary>
        public override int GetHashCode()
        {
            unchecked
            {
                return $"{File.FileId}{File.FileName}".GetHashCode();
            }
        }
    }
}
