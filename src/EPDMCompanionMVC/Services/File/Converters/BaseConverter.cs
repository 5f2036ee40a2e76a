/*
 * Converts a cached file into another format inside the file cache. Convert and ConvertAsync both
 * build the target entry with BuildConvertedCachedFile and find the source at application root,
 * cache path, hash folder and cached name. Both then raise BeforeConversion and call the
 * subclass's Converter, either inline or on a delegate thread. In the async path a
 * BeforeConversion subscriber can cancel by setting Retry or Error. There, the subclass callback
 * from AsyncCompletedOp runs on completion ahead of any AfterConversion subscribers. Subclasses
 * supply only TargetExtension, the conversion work and that callback.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using System.Web.Hosting;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services.File.Converters
{
    public abstract class BaseConverter : IFormatConverter
    {
        public delegate void ConversionDelegate(FileCache.CachedFile convert, string sourcePath);

        public event ConversionDelegate BeforeConversion;
        public event ConversionDelegate Conversion;
        /// <summary>
        /// Convert invokes this directly with a null result after the conversion returns.
        /// ConvertAsync chains it after the converter's own completion callback.
        /// </summary>
        public event AsyncCallback AfterConversion;

        protected abstract string TargetExtension { get; }


        public FileCache.CachedFile Convert(FileCache.CachedFile target, string cachePath)
        {
            FileCache.CachedFile convertedFile = BuildConvertedCachedFile(target, cachePath, this.TargetExtension);

            // An entry without a hash falls back to a hash of its vault-joined folder, so the
            // source is looked for in that folder's cache directory.
            string hash = string.IsNullOrEmpty(target.Hash) ? FileCache.CachedFile.HashVaultPath(
                System.IO.Path.Combine(target.Vault, target.Folder), target.sessionid, target.userid) : target.Hash;
            // The hosting environment's physical path is the root, or the AppDomain base directory
            // when that path is empty.
            string targetSourcePath = System.IO.Path.Combine(
                    string.IsNullOrEmpty(HostingEnvironment.ApplicationPhysicalPath) ?
                    AppDomain.CurrentDomain.BaseDirectory :
                    HostingEnvironment.ApplicationPhysicalPath,
                    cachePath,
                    hash,
                    target.CachedName);


            if (BeforeConversion != null)
                BeforeConversion(convertedFile, targetSourcePath);

            // Runs on the calling thread, so the returned entry already carries whatever status
            // the converter set.
            Converter(convertedFile, System.IO.Path.Combine(
                    string.IsNullOrEmpty(HostingEnvironment.ApplicationPhysicalPath) ?
                    AppDomain.CurrentDomain.BaseDirectory :
                    HostingEnvironment.ApplicationPhysicalPath,
                    cachePath,
                    hash,
                    target.CachedName));

            if (AfterConversion != null)
                AfterConversion(null);

            return convertedFile;

        }

        /// <summary>
        /// By default this is a plain cache lookup. The method is virtual so a converter can change
        /// how its source is fetched.
        /// </summary>
        public virtual FileCache.CachedFile GetFile(FileCache cache, IEdmVault8 vault, FileCache.CachedFile file)
        {
            return cache.GetFile(vault, file);
        }

        protected abstract void Converter(FileCache.CachedFile convert, string sourcePath);

        protected abstract AsyncCallback AsyncCompletedOp(string targetPath);

        public FileCache.CachedFile ConvertAsync(FileCache.CachedFile target, string cachePath)
        {
            FileCache.CachedFile convertedFile = BuildConvertedCachedFile(target, cachePath, this.TargetExtension);

            string hash = string.IsNullOrEmpty(target.Hash) ?
                FileCache.CachedFile.HashVaultPath(System.IO.Path.Combine(target.Vault, target.Folder), target.sessionid, target.userid) :
                target.Hash;
            string targetSourcePath = System.IO.Path.Combine(
                    string.IsNullOrEmpty(HostingEnvironment.ApplicationPhysicalPath) ?
                    AppDomain.CurrentDomain.BaseDirectory :
                    HostingEnvironment.ApplicationPhysicalPath,
                    cachePath,
                    hash,
                    target.CachedName);


            // Set before BeforeConversion so subscribers see Converting and can overwrite it.
            convertedFile.Status = FileCache.CachedFile.ConversionStatus.Converting;

            if (BeforeConversion != null) BeforeConversion(convertedFile, targetSourcePath);

            // A subscriber that marks Retry or Error stops the conversion here, and the caller
            // gets that status back without anything being started.
            if (convertedFile.Status == FileCache.CachedFile.ConversionStatus.Retry ||
                convertedFile.Status == FileCache.CachedFile.ConversionStatus.Error)
                return convertedFile;

            ConversionDelegate async = Converter;
            // The converter's own completion callback for this source path, then any
            // AfterConversion subscribers; kept per call, so concurrent calls do not share it.
            AsyncCallback completed = AsyncCompletedOp(targetSourcePath) + AfterConversion;
            // Converter runs on a thread-pool thread and mutates the same object returned below,
            // so callers can watch its Status change.
            async.BeginInvoke(convertedFile, targetSourcePath, completed, null);

            return convertedFile;
        }

        /// <summary>
        /// Public form that FileCache uses to work out where this converter's output would sit,
        /// using the converter's own extension.
        /// </summary>
        public FileCache.CachedFile BuildConvertedCachedFile(FileCache.CachedFile file, string path)
        {
            return BuildConvertedCachedFile(file, path, this.TargetExtension);
        }

        /// <summary>
        /// Copies the entry, gives it the target extension and stores the result under cachePath,
        /// the hash and the new CachedName. For a pdf target CachedName is the source Name;
        /// otherwise it is the recomputed hash plus the new extension.
        /// </summary>
        protected static FileCache.CachedFile BuildConvertedCachedFile(FileCache.CachedFile file, string cachePath, string extension)
        {
            FileCache.CachedFile convertedFile = new FileCache.CachedFile(file);
            convertedFile.Extension = extension;
            // Keeps the copied source location before Location is replaced below.
            convertedFile.physicalPath = convertedFile.Location;

                string hash = string.IsNullOrEmpty(file.Hash) ?
                FileCache.CachedFile.HashVaultPath(System.IO.Path.Combine(convertedFile.Vault, convertedFile.Folder), convertedFile.sessionid, convertedFile.userid) :
                file.Hash;
            // The folder uses the source entry's hash, so the converted output sits in the same
            // cache subfolder as its source.
            convertedFile.Location = Path.Combine(cachePath, hash, convertedFile.CachedName);
            return convertedFile;
        }
    }
}
