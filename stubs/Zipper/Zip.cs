// Stand-in for the Zipper library: collects files and writes them into one zip archive with
// System.IO.Compression.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Zipper
{
    /// <summary>
    /// Names the archive to be written.
    /// </summary>
    public class ZipCreator
    {
        private readonly string zipFilePath;

        public ZipCreator(string zipFilePath)
        {
            if (string.IsNullOrEmpty(zipFilePath))
                throw new ArgumentNullException(nameof(zipFilePath));
            this.zipFilePath = zipFilePath;
        }

        public Zip GetZip()
        {
            return new Zip(zipFilePath);
        }
    }

    /// <summary>
    /// The files to put in the archive; each goes in at the top level under its own name.
    /// </summary>
    public class Zip
    {
        private readonly string zipFilePath;
        private readonly List<string> files = new List<string>();

        internal Zip(string zipFilePath)
        {
            this.zipFilePath = zipFilePath;
        }

        public int Count
        {
            get { return files.Count; }
        }

        public void AddFile(string path)
        {
            if (!File.Exists(path))
                throw new FileNotFoundException("The file to zip was not found.", path);
            files.Add(path);
        }

        /// <summary>
        /// Writes the archive, replacing any earlier one. A name met twice gets " (2)", " (3)", ... before its
        /// extension.
        /// </summary>
        public void SaveZip()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (FileStream stream = new FileStream(zipFilePath, FileMode.Create, FileAccess.Write))
            using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (string path in files)
                {
                    string name = Path.GetFileName(path);
                    for (int n = 2; !names.Add(name); n++)
                        name = Path.GetFileNameWithoutExtension(path) + " (" + n + ")" + Path.GetExtension(path);
                    archive.CreateEntryFromFile(path, name);
                }
            }
        }
    }
}
