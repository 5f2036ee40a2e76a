/*
 * Describes a file by its file, folder, configuration and version; equality and hashing use only
 * the file's id and name.
 */
namespace EPDMCompanionMVC.Models.WebApi
{
    public class FileInfo
    {
        public FileInfo()
        {
            File = new File();
            Folder = new Folder();
            Config = new Config();
            Version = 0;
        }

        public File File { get; set; }

        public Folder Folder { get; set; }

        public int Version { get; set; }

        public Config Config { get; set; }

        /// <summary>
        /// Two instances match when FileId and FileName match; Folder, Version and Config are
        /// ignored, so one file seen in another folder or version counts as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            FileInfo fileInfo = obj as FileInfo;
            if (fileInfo == null) return false;
            return File.FileId.Equals(fileInfo.File.FileId) && 
                   File.FileName.Equals(fileInfo.File.FileName);
        }

        /// <summary>
        /// Hashes the id and name joined as text, so id 12 and "a.sldprt" hash "12a.sldprt"; equal
        /// objects therefore always share a hash.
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
