using EPDM.Interop.EdmInternal;

using EPDMCompanionMVC.Services;
using Microsoft.Win32;
using System.Net.Http;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Models.WebApi;
using SolidWorks.Interop.swdocumentmgr;
using EPDMCompanionMVC.Utilities;
using System.IO.Compression;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services
{
}

namespace EPDMCompanionMVC.Services.File
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Web.Hosting;
    using EPDMCompanionMVC.Extensions;
    using EPDMCompanionMVC.Services.File.Converters;

    /// <summary>
    /// Conversions and previews of vault files, kept in the global file cache.
    /// </summary>
    public static class FileService
    {
        private static readonly object cacheLock = new object();
        private static FileCache globalCache;

        /// <summary>
        /// Conversions started or done, by cached name (e.g. "&lt;hash&gt;.scs"); read by the status
        /// polls.
        /// </summary>
        public static IDictionary<string, FileCache.CachedFile> CachedFileCache { get; } = new ConcurrentDictionary<string, FileCache.CachedFile>();

        /// <summary>
        /// Extensions (with the dot) the 3D viewer takes: those FileListModel shows as
        /// WebGLSupported.
        /// </summary>
        public static string[] webGLSupportedFormats { get; } = { ".sldprt", ".sldasm", ".slddrw", ".eprt", ".easm", ".edrw", ".dwg", ".dxf", ".sat", ".sab", ".3dxml", ".iges", ".igs", ".step", ".stp", ".jt", ".x_t", ".x_b", ".stl", ".catpart", ".catproduct", ".ipt", ".iam", ".par", ".asm", ".prt" };

        /// <summary>
        /// 3D converters by lower-case extension with the dot, e.g. ".sldprt": the 3D converter
        /// program for each format the viewer takes.
        /// </summary>
        public static IDictionary<string, BaseConverter> WebGLConverterMap { get; } = webGLSupportedFormats.ToDictionary(x => x, x => (BaseConverter)new HwfConverter());

        /// <summary>
        /// The cache under Settings.GlobalCachePath; a miss downloads the vault file, a
        /// conversion miss runs the converter.
        /// </summary>
        public static FileCache GlobalCache
        {
            get
            {
                lock (cacheLock)
                {
                    if (globalCache == null)
                    {
                        string root = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
                        FileCache cache = new FileCache(Path.Combine(root, Settings.GlobalCachePath));
                        cache.CacheMiss += DownloadFile;
                        cache.ConvertMiss += ConvertFile;
                        globalCache = cache;
                    }
                    return globalCache;
                }
            }
        }

        /// <summary>
        /// The HTML preview of a file, converted by the document converter; null when none.
        /// A conversion still running is answered as it stands.
        /// </summary>
        public static FileCache.CachedFile GetHtmlPreviewFile(IEdmVault8 vault, FileCache.CachedFile file, string outsideInAssetsUrl, bool htmlNotSupportWAX = false)
        {
            // The document converter writes one kind of HTML page, so htmlNotSupportWAX picks no
            // other output here.
            OutsideInConverter converter = new OutsideInConverter(outsideInAssetsUrl);
            FileCache cache = GlobalCache;
            FileCache.CachedFile converted;
            if (CachedFileCache.TryGetValue(converter.BuildConvertedCachedFile(file, cache.PhysicalPath).CachedName, out converted)
                && converted.Status == FileCache.CachedFile.ConversionStatus.Converting)
            {
                return converted;
            }

            // Drawings take their referenced drawings into the cache folder before the export.
            if (string.Compare(file.Extension, "slddrw", true) == 0)
            {
                converter.BeforeConversion += converter.BuildDrawingBeforeConversionCallback(cache, vault, file);
            }
            converted = cache.GetFile(vault, file, converter);
            if (converted != null)
            {
                CachedFileCache[converted.CachedName] = converted;
            }
            return converted;
        }

        /// <summary>
        /// CacheMiss: copies the file's version from the vault into its hash folder under its
        /// cached name; null when the vault has no such file.
        /// </summary>
        private static FileCache.CachedFile DownloadFile(IEdmVault8 vault, FileCache.CachedFile file, FileCache cache)
        {
            string folderPath = Path.Combine(cache.PhysicalPath, file.Hash);
            IEdmFolder5 folder;
            IEdmFile5 vaultFile = vault.GetFileFromPath(vault.GetLocalVaultPath(file.Path), out folder);
            if (vaultFile == null)
            {
                return null;
            }
            Directory.CreateDirectory(folderPath);

            // GetFileCopy takes a folder as a path ending with a separator (see
            // ServiceController.Download); the copy is then renamed to the cached name.
            object version = string.IsNullOrEmpty(file.Version) ? null : (object)int.Parse(file.Version);
            object target = folderPath + Path.DirectorySeparatorChar;
            vaultFile.GetFileCopy(0, ref version, ref target, 1, "");
            string copy = Path.Combine(folderPath, vaultFile.Name);
            string cached = Path.Combine(folderPath, file.CachedName);
            if (copy != cached)
            {
                FileCache.SetReadOnly(cached, false);
                System.IO.File.Delete(cached);
                System.IO.File.Move(copy, cached);
            }

            file.SetLocation(folderPath);
            file.Cache = cache;
            return file;
        }

        /// <summary>
        /// ConvertMiss: brings the source into the cache when it is not there, then starts the
        /// conversion in the background; the entry returned changes its Status when it ends.
        /// Null when the vault has no such file.
        /// </summary>
        private static FileCache.CachedFile ConvertFile(IEdmVault8 vault, FileCache.CachedFile file, BaseConverter converter, FileCache cache)
        {
            file.SetLocation(Path.Combine(cache.PhysicalPath, file.Hash));
            if (!System.IO.File.Exists(file.Location) && DownloadFile(vault, file, cache) == null)
            {
                return null;
            }

            FileCache.CachedFile converted = converter.ConvertAsync(file, cache.PhysicalPath);
            converted.Cache = cache;
            return converted;
        }
    }
}
