/*
 * Disk cache of vault files and their converted forms, with one folder per SHA-256 hash. A
 * CachedFile describes one entry. Its hash combines version, name, path, vault and modified time,
 * plus the session or user id depending on CacheDependents. The name, extension, folder and
 * version setters drop the stored hash so it is recomputed on the next read. GetFile checks disk
 * first and logs a hit to the vault's get log; otherwise it raises CacheMiss. The converter
 * overload looks for converted output first and raises ConvertMiss when there is none.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EPDM.Interop.epdm;
using EPDM.Interop.EdmInternal;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using EPDMCompanionMVC.Services.File.Converters;
using System.Web.Hosting;
using EPDMCompanionMVC.Utilities;
using EPDMCompanionMVC.Models;
using System.Web.Script.Serialization;

namespace EPDMCompanionMVC.Services.File
{
    //Cache for when serving files without EPDM - Useful for Drawing and Viewer
    public class FileCache
    {
        /// <summary>
        /// Extensions whose source is kept after an Outside In export. They are compared
        /// case-insensitively.
        /// </summary>
        public static readonly string[] _avoidDeletionFormats = { "pdf" };

        #region model
        public class CachedFile
        {
            /// <summary>
            /// With the explicit values, Unknown is 0, Converting 1, Complete 4, TimedOut 6, Error
            /// 7 and Retry 8.
            /// </summary>
            public enum ConversionStatus { Unknown, Converting, Complete=4, TimedOut=6, Error, Retry }
            /// <summary>
            /// Appended to the hash input when CacheDependents is session; userid is appended when
            /// it is user.
            /// </summary>
            public string sessionid;
            public string userid;
            /// <summary>
            /// The date part of the hash key: day, month, year and time. Changing it changes every
            /// hash and orphans the existing cache folders.
            /// </summary>
            private const string HashDateFormat = "dd-MM-yyyy HH:mm:ss";

            public CachedFile()
            {

            }

            /// <summary>
            /// Hash is assigned after the Folder, Name, Extension and Version setters have cleared
            /// it, so the source's hash survives the copy. Status, ExitCode, the reason,
            /// timestamps, Cache and physicalPath are not copied.
            /// </summary>
            public CachedFile(CachedFile file)
            {
                Vault = file.Vault;
                Folder = file.Folder;
                Name = file.Name;
                Extension = file.Extension;
                Version = file.Version;
                Location = file.Location;
                LocationPath = file.LocationPath;
                Hash = file.Hash;
                Path = file.Path;
                LocalFileDate = file.LocalFileDate;
                Id = file.Id;
                this.sessionid = file.sessionid;
                this.userid = file.userid;
            }

            /// <summary>
            /// The hash is worked out from the model and vault before the target constructor runs.
            /// </summary>
            public CachedFile(FileListModel file, string vault, string sessionid = null, string userid = null) : this(file, vault, GetHash(file, vault, sessionid, userid), sessionid, userid) { }
            public CachedFile(
                    string variantExtension,
                    FileListModel file,
                    string vault,
                    string sessionid = null,
                    string userid = null
                ) : this(file, vault, GetHash(file, vault, variantExtension, sessionid, userid), sessionid, userid) { }

            public CachedFile(FileListModel file, string vault, string hash, string sessionid = null, string userid = null)
            {
                Vault = vault;
                Hash = hash;
                Name = file.Name;
                // Folder is the directory part of the vault path. For example, \Proj\a.sldprt
                // gives \Proj.
                Folder = System.IO.Path.GetDirectoryName(file.Path);
                Path = file.Path;
                Version = Convert.ToString(file.Version);
                LocalFileDate = file.LocalModifiedDate;
                Id = file.Id;
                this.sessionid = sessionid;
                this.userid = userid;
            }
            private string _name;
            /// <summary>
            /// Setting the name, extension or folder invalidates Hash and ContentPath, and both are
            /// rebuilt on the next read.
            /// </summary>
            public string Name
            {
                get { return _name; }
                set
                {
                    this.Hash = null;
                    this._contentPath = null;
                    _name = value;
                }
            }
            private string _extension;
            public string Extension
            {
                get
                {
                    // With no explicit value, the extension is the last dot-segment of Name,
                    // lowercased. For example, a.B.SLDPRT gives sldprt. A name without a dot
                    // leaves it null.
                    if (string.IsNullOrEmpty(_extension))
                    {
                        var e = Name.Split('.');
                        if (e.Length > 1)
                            _extension = e[e.Length - 1].ToLower();
                    }
                    return _extension;
                }
                set
                {
                    this.Hash = null;
                    this._contentPath = null;
                    this._extension = value;
                }
            }
            public DateTime? ConversionStart;


            public ConversionStatus Status;
            public int ExitCode = 0;
            public string ConversionStatusReason;
            private string _cachedName;
            /// <summary>
            /// Remembered until Hash is set or recomputed. A pdf entry uses its display Name; all
            /// others are named hash.extension, such as ab12.html.
            /// </summary>
            public string CachedName
            {
                get
                {
                    if (_cachedName == null)
                    {
                        if (Extension == "pdf")
                            _cachedName = Name;
                        else
                            _cachedName = Hash + "." + Extension;
                    }
                    return _cachedName;
                }
            }
            /// <summary>
            /// Excluded from JavaScriptSerializer output, like the other fields marked the same
            /// way.
            /// </summary>
            [ScriptIgnore]
            public FileCache Cache;
            public string Path;
            public DateTime LocalFileDate;
            public string Vault;
            public int Id;
            private string _folder;
            public string Folder
            {
                get
                {
                    return _folder;
                }
                set
                {
                    this.Hash = null;
                    this._contentPath = null;
                    _folder = value;
                }
            }
            private string _contentPath;
            /// <summary>
            /// Vault, Folder and Name with Extension substituted, remembered until the name,
            /// extension or folder setter clears it.
            /// </summary>
            public string ContentPath
            {
                get
                {
                    if (string.IsNullOrEmpty(_contentPath))
                    {
                        _contentPath = System.IO.Path.Combine(Vault, Folder, System.IO.Path.ChangeExtension(Name, Extension));
                    }
                    return _contentPath;
                }
            }
            private string _hash;
            /// <summary>
            /// Computed on the first read from the entry's own fields and ids. Assigning null or
            /// empty makes the next read compute it again, and any change resets CachedName.
            /// </summary>
            public string Hash
            {
                get
                {
                    if (string.IsNullOrEmpty(_hash))
                    {
                        _hash = GetHash(this, this.sessionid, this.userid);
                        _cachedName = null;
                    }
                    return _hash;
                }
                set
                {
                    _cachedName = null;
                    _hash = value;
                }
            }
            private string _location;
            /// <summary>
            /// An explicit value is returned as is. Otherwise it is built from the private
            /// _locationPath, the hash and CachedName.
            /// </summary>
            [ScriptIgnore]
            public string Location
            {
                get
                {
                    if (string.IsNullOrEmpty(_location) && !string.IsNullOrEmpty(this._locationPath))
                    {
                        string hash = Hash ?? HashVaultPath(System.IO.Path.Combine(Vault, Folder), sessionid, userid);
                        this._location = System.IO.Path.Combine(this._locationPath, hash, CachedName);
                    }
                    return _location;
                }
                set
                {
                    _location = value;
                }
            }
            [ScriptIgnore]
            public string LocationPath;
            string _locationPath;
            [ScriptIgnore]
            public string wsEndPoint;
            /// <summary>
            /// Holds the source's Location as it was before BuildConvertedCachedFile replaced it.
            /// </summary>
            [ScriptIgnore]
            public string physicalPath;
            private string _version;
            /// <summary>
            /// Version is part of the hash key, so Hash is cleared. ContentPath does not include
            /// the version and is kept.
            /// </summary>
            public string Version
            {
                get { return _version; }
                set
                {
                    Hash = null;
                    this._version = value;
                }
            }
            public DateTime Created;
            /// <summary>
            /// URL-style path with backslashes turned into slashes. For example, GlobalCachePath
            /// cache, Hash ab12 and CachedName ab12.html give cache/ab12/ab12.html.
            /// </summary>
            public string WebPath
            {
                get
                {
                    return System.IO.Path.Combine(Settings.GlobalCachePath, Hash, CachedName).Replace('\\', '/');

                }
            }
            public string WebLocation
            {
                get
                {
                    return System.IO.Path.Combine(Settings.GlobalCachePath, Hash).Replace('\\', '/');
                }
            }
            /// <summary>
            /// Copies the hash-named cache file to its real Name in LocationPath, clearing
            /// read-only on any existing copy so the overwrite succeeds. Returns ContentPath.
            /// </summary>
            public string Uncloak()
            {
                System.IO.FileInfo file = new System.IO.FileInfo(Location);
                string namedCopyPath = System.IO.Path.Combine(LocationPath, Name);
                SetReadOnly(namedCopyPath, false);
                file.CopyTo(namedCopyPath, true);
                return ContentPath;
            }


            /// <summary>
            /// Location is built from CachedName and folder, then LocationPath is set, so both
            /// point into the same folder.
            /// </summary>
            public void SetLocation(string folder)
            {
                this.Location = System.IO.Path.Combine(folder, CachedName);
                this.LocationPath = folder;
            }
            private static string GetHash(FileListModel file, string vault, string sessionid, string userid)
            {
                return GetHash(Convert.ToString(file.Version), file.Path, file.Name, file.Extension, vault, file.LocalModifiedDate, sessionid: sessionid, userid: userid);
            }

            public static string GetHash(CachedFile file, string sessionid = null, string userid = null)
            {
                return GetHash(file.Version, file.Path, file.Name, file.Extension, file.Vault, file.LocalFileDate, sessionid: sessionid, userid: userid);
            }
            /// <summary>
            /// The key is version|fileName|path|vault|modified time in HashDateFormat, extended per
            /// CacheDependents. It is then hashed and cut to CacheHashSize hex characters.
            /// </summary>
            public static string GetHash(string version, string path, string fileName, string extension, string vault, DateTime filedate, string sessionid = null, string userid = null)
            {
                return GetSha256Hash(UpdatePathWithCacheSpecifications(version + "|" + fileName + "|" + path + "|" + vault + "|" + filedate.ToString(HashDateFormat), sessionid, userid), Settings.CacheHashSize);
            }
            public static string GetHash(FileListModel file, string vault, string extension, string sessionid, string userid)
            {
                return GetHash(Convert.ToString(file.Version), file.Path, file.Name, extension, vault, file.LocalModifiedDate, sessionid: sessionid, userid: userid);
            }
            /// <summary>
            /// Hashes a folder path rather than a file, and serves as the fallback folder name for
            /// an entry with no hash. \Proj\ and Proj give the same result.
            /// </summary>
            public static string HashVaultPath(string path, string sessionid, string userid)
            {
                // Remove the leading and trailing directory separator characters from the path
                path = path.TrimStart(System.IO.Path.DirectorySeparatorChar).TrimEnd(System.IO.Path.DirectorySeparatorChar);
                //Update the path with the cache specifications
                path = UpdatePathWithCacheSpecifications(path, sessionid, userid);
                // Hash the path
                return GetSha256Hash(path, Settings.CacheHashSize);
            }

            private static string UpdatePathWithCacheSpecifications(
                string input,
                string sessionid,
                string userid)
            {
                // CacheDependents is matched case-insensitively. Session or user appends that id,
                // so each session or user gets separate folders. Any other value shares entries,
                // and a null id appends nothing.
                switch (Settings.CacheDependents.ToLower())
                {
                    case "session":
                        input += sessionid;
                        break;
                    case "user":
                        input += userid;
                        break;
                }
                return input;
            }

            protected internal static string GetSha256Hash(string input, int length = 0)
            {
                StringBuilder Sb = new StringBuilder();
                length /= 2;  // Since we are getting bytes we need to /2 for the chars to output 

                using (SHA256 hash = SHA256.Create())
                {
                    // The input is encoded as UTF-16 through Encoding.Unicode, so the digest
                    // differs from a UTF-8 hash of the same text.
                    Byte[] result = hash.ComputeHash(Encoding.Unicode.GetBytes(input));
                    // Lengths outside 1 to 32 bytes, including the default 0, keep the full
                    // 32-byte digest as 64 hex characters. A length of 16 gives 8 bytes, or 16
                    // characters, and an odd 9 gives 4 bytes.
                    if (length > 32 || length < 1)
                        length = result.Length;

                    for (int i = 0; i < length; i++)
                        Sb.Append(result[i].ToString("x2"));
                }
                return Sb.ToString();
            }
        }
        #endregion


        #region events and delegates
        /// <summary>
        /// Supplies an entry that is not on disk. Its return value becomes GetFile's result.
        /// </summary>
        public delegate CachedFile CacheEventHandler(IEdmVault8 vault, CachedFile file, FileCache cache);
        public event CacheEventHandler CacheMiss;

        /// <summary>
        /// Receives the unconverted entry together with the converter and returns the converted
        /// entry, or null.
        /// </summary>
        public delegate CachedFile ConversionEventHandler(IEdmVault8 vault, CachedFile file, BaseConverter converter, FileCache cache);
        public event ConversionEventHandler ConvertMiss;
        #endregion

        #region constructors
        public FileCache() { }
        public FileCache(string path)
        {
            PhysicalPath = path;
            Initialize();
        }

        public FileCache(DirectoryInfo parent, string cacheName) : this(Path.Combine(parent.FullName, cacheName)) { }
        #endregion

        #region methods


        /// <summary>
        /// Creates the cache root when it is missing, so later writes into hash folders have a
        /// parent.
        /// </summary>
        public void Initialize()
        {
            if (!Directory.Exists(PhysicalPath))
            {
                Directory.CreateDirectory(PhysicalPath);
            }
        }

        /// <summary>
        /// Three outcomes are possible. If the exact file exists, it is loaded, marked Complete and
        /// logged. If a hash-named original exists, it is returned directly unless its extension is
        /// a WebGL format. Otherwise the result is null when overrideMiss is set, or whatever
        /// CacheMiss returns.
        /// </summary>
        public CachedFile GetFile(IEdmVault8 vault, CachedFile file, bool overrideMiss)
        {
            CachedFile returnFile = null;
            if (System.IO.File.Exists(file.Location))
            {
                returnFile = Load(file, vault.Name);
                returnFile.Status = CachedFile.ConversionStatus.Complete;
                var vaultI = vault as IEdmVaultInternal2;
                IEdmUserMgr10 userMgr = vault as IEdmUserMgr10;
                // Logs the logged-in user's ID with the file's Id, version, name and path. Version
                // must parse as an integer or Int32.Parse throws.
                vaultI.AddToGetLog(0, DateTime.Now, EdmApplicationType.Edmat_Web2, null,
                                    null, userMgr.GetLoggedInUser().ID, file.Id, Int32.Parse(file.Version), file.Name, file.Path, null);




                return returnFile;
            }
            //Cache Miss

            String ext = System.IO.Path.GetExtension(file.Name).Trim(new char[] { '.' });
            // Swaps Location's extension for the source's own. For example, ...\ab12\ab12.html
            // with a.sldprt gives ...\ab12\ab12.sldprt.
            String filenameWithExt = System.IO.Path.ChangeExtension(file.Location, ext);
            if (System.IO.File.Exists(filenameWithExt))
            {
                returnFile = file;
                returnFile.Cache = this;
                // Formats listed in webGLSupportedFormats fall through to the miss path even when
                // the original is present.
                if(!Array.Exists(FileService.webGLSupportedFormats,x => string.Compare(x, System.IO.Path.GetExtension(file.Name).ToLower(), true) == 0)){
                    return returnFile;
                }
            }

            // Lets the converter overload ask only whether output exists, without triggering
            // CacheMiss.
            if (overrideMiss) return null;

            if (CacheMiss != null)
                returnFile = CacheMiss(vault, file, this);

            return returnFile;
        }


        public CachedFile GetFile(IEdmVault8 vault, CachedFile file)
        {
            return GetFile(vault, file, false);
        }

        /// <summary>
        /// Looks for this converter's output under PhysicalPath, the hash and CachedName. If it is
        /// absent, ConvertMiss gets the original entry, not the converted one.
        /// </summary>
        public CachedFile GetFile(IEdmVault8 vault, CachedFile file, BaseConverter converter)
        {
            CachedFile returnFile = this.GetFile(vault, converter.BuildConvertedCachedFile(file, PhysicalPath), true);
            if (returnFile != null)
                return returnFile;

            if (ConvertMiss != null) //And there is a convert miss event
                returnFile = ConvertMiss(vault, file, converter, this);

            return returnFile;
        }

        public CachedFile Load(CachedFile file, string vault)
        {
            // The folder is LocationPath, else the directory of Location, else PhysicalPath plus
            // Hash. The entry counts only if CachedName exists there; otherwise the result is
            // null.
            String dirPath = file.LocationPath ?? Path.GetDirectoryName(file.Location) ?? Path.Combine(PhysicalPath, file.Hash);
            if (Directory.Exists(dirPath) && new System.IO.DirectoryInfo(dirPath).GetFiles(file.CachedName).Length > 0)
            {
                file.Vault = vault;
                // Repoints Location and LocationPath at the folder where the file was found.
                file.SetLocation(dirPath);
                return file;
            }
            return null;
        }

        public static bool SetReadOnly(CachedFile file, bool readOnly)
        {
            return SetReadOnly(file.Location, readOnly);
        }
        /// <summary>
        /// Sets or clears read-only and returns whether the file was read-only beforehand. A
        /// missing file returns false and nothing changes.
        /// </summary>
        public static bool SetReadOnly(string path, bool readOnly)
        {
            if (System.IO.File.Exists(path))
            {
                try
                {
                    System.IO.FileAttributes attributes = System.IO.File.GetAttributes(path);
                    if ((attributes & System.IO.FileAttributes.ReadOnly) == System.IO.FileAttributes.ReadOnly)
                    {
                        if (!readOnly)
                        {
                            System.IO.File.SetAttributes(path, attributes & ~System.IO.FileAttributes.ReadOnly);
                        }
                        return true;
                    }
                    else
                    {
                        if (readOnly)
                        {
                            System.IO.File.SetAttributes(path, attributes | System.IO.FileAttributes.ReadOnly);
                        }
                        return false;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    throw;
                }
                catch (Exception exc)
                {
                    throw exc;
                }

                
            }
            return false;
        }

        #endregion

        #region properties
        /// <summary>
        /// Root folder of this cache. The converter lookup builds its target paths under it, and
        /// Load falls back to it.
        /// </summary>
        public string PhysicalPath { get; set; }
        public string WebPath { get; set; }
        #endregion
    }
}
