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
    using EPDMCompanionMVC.Services.File.Converters;

    /// <summary>
    /// Conversions and previews of vault files, kept in the global file cache.
    /// </summary>
    public static class FileService
    {
        /// <summary>
        /// Conversions started or done, by cached name (e.g. "&lt;hash&gt;.scs"); read by the status
        /// polls.
        /// </summary>
        public static IDictionary<string, FileCache.CachedFile> CachedFileCache { get; } = new ConcurrentDictionary<string, FileCache.CachedFile>();

        /// <summary>
        /// 3D converters by lower-case extension with the dot, e.g. ".sldprt".
        /// </summary>
        public static IDictionary<string, BaseConverter> WebGLConverterMap
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The cache under Settings.GlobalCachePath; a miss downloads the vault file, a
        /// conversion miss runs the converter.
        /// </summary>
        public static FileCache GlobalCache
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// Extensions (with the dot) the 3D viewer takes.
        /// </summary>
        public static string[] webGLSupportedFormats
        {
            get { throw new NotImplementedException(); }
        }

        /// <summary>
        /// The HTML preview of a file, converted by the document converter; null when none.
        /// </summary>
        public static FileCache.CachedFile GetHtmlPreviewFile(IEdmVault8 vault, FileCache.CachedFile file, string outsideInAssetsUrl, bool htmlNotSupportWAX = false)
        {
            throw new NotImplementedException();
        }
    }
}
