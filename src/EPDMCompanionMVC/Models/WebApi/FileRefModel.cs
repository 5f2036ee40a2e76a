namespace EPDMCompanionMVC.Models.WebApi
{
    using System;

    /// <summary>
    /// Flat reference record used for checkin.
    /// </summary>
    public class FileRefModel : ICloneable
    {
        public int DocumentId { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public string RelativePath { get; set; }

        public int FolderId { get; set; }

        public string RefPath { get; set; }

        public int RefType { get; set; }

        public int RefId { get; set; }

        public int RefFolderId { get; set; }

        public int RefVersion { get; set; }

        public bool CheckedIn { get; set; }

        public bool CheckoutAnotherUser { get; set; }

        public bool IsNewFile { get; set; }

        public int Quantity { get; set; }

        public DateTime FileTimeStamp { get; set; }

        /// <summary>
        /// Only this constructor sets every default; RefVersion and Quantity start at 1.
        /// </summary>
        public FileRefModel()
        {
            DocumentId = 0;
            FileName = string.Empty;
            FilePath = string.Empty;
            RelativePath = string.Empty;
            FolderId = 0;
            RefPath = string.Empty;
            RefId = 0;
            RefFolderId = 0;
            CheckedIn = false;
            CheckoutAnotherUser = false;
            IsNewFile = false;
            RefVersion = 1;
            Quantity = 1;
        }

        /// <summary>
        /// The other constructors leave unset members at language defaults: null strings,
        /// RefVersion 0 and Quantity 0.
        /// </summary>
        public FileRefModel(string filePath)
        {
            FilePath = filePath;
            // The name is the last segment of filePath, for example "b.sldprt" from
            // "C:\\a\\b.sldprt".
            FileName = System.IO.Path.GetFileName(filePath);
        }

        /// <summary>
        /// Creates new instance of file reference object.
        /// </summary>
        /// <param name="fileName">File name of the reference.</param>
        /// <param name="folderPath">Path of the folder partially specifies path of the file reference.</param>
        /// <param name="folderId">Id of the folder partially specifies path of the file reference.</param>
        public FileRefModel(string fileName, string folderPath, int folderId)
        {
            FileName = fileName;
            // Path.Combine of "C:\\a" and "b.sldprt" gives "C:\\a\\b.sldprt"; a rooted fileName
            // replaces folderPath completely.
            RelativePath = System.IO.Path.Combine(folderPath, fileName);
            FolderId = folderId;
        }

        /// <summary>
        /// Creates new instance of file reference object.
        /// </summary>
        /// <param name="fileName">File name of the reference.</param>
        /// <param name="folderPath">Path of the folder partially specifies path of the file reference.</param>
        /// <param name="folderId">Id of the folder partially specifies path of the file reference.</param>
        /// <param name="refPath">Relative path is fully specifies path of the file reference.</param>
        public FileRefModel(string fileName, string folderPath, int folderId, string refPath)
        {
            FileName = fileName;
            RelativePath = System.IO.Path.Combine(folderPath, fileName);
            FolderId = folderId;
            RefPath = refPath;
        }

        /// <summary>
        /// Shallow copy; every member is a value type or immutable string, so the copy is
        /// independent.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }
    }
}
