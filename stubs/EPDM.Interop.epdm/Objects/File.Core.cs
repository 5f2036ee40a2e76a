// Stand-in for the vault client API: the file object (name, id, paths, folders, local copy, size
// and date, versions). DB-backed: it keeps only the vault and its id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject : IEdmFile5, IEdmFile8, IEdmFile9, IEdmFile10, IEdmFile11, IEdmFile12,
        IEdmFile13, IEdmFile15, IEdmFile17, IEdmEnumeratorVersion5, IEdmFileInternal
    {
        protected readonly EdmVault5Class vault;
        private readonly int id;

        public FileObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return Data(f => f.Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_File; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        // Drawings are told by their extension; the store holds no other file kinds.
        public EdmFileType FileType
        {
            get { return Data(f => f.IsDrawing ? EdmFileType.EdmFileType_SolidWorks_Drawing : EdmFileType.EdmFileType_Unknown); }
        }

        // The store keeps no categories.
        public IEdmObject5 Category
        {
            get { return null; }
        }

        // The store keeps no toolbox parts.
        public bool ToolboxPart
        {
            get { return false; }
            set { }
        }

        // The object reads the store on every call, so there is nothing to refresh.
        public void Refresh()
        {
        }

        public void Rename(int hParentWnd, string bsNewName, bool bEvenIfUnlocked)
        {
            vault.Write(d =>
            {
                FileData file = d.FileById(id);
                if (d.FileInFolder(file.FolderId, bsNewName) != null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_NAME_ALREADY_EXISTS);
                }
                file.Name = bsNewName;
            });
        }

        // Folders the file is in.

        public IEdmPos5 GetFirstFolderPosition()
        {
            return new PosObject(Data(f => new[] { f.FolderId }.Concat(f.SharedFolderIds).Select(fid => (object)new FolderObject(vault, fid)).ToList()));
        }

        public IEdmFolder5 GetNextFolder(IEdmPos5 poPos)
        {
            return (IEdmFolder5)PosObject.Next(poPos);
        }

        // The folders the file is shared into besides its own.
        public int GetSharedCount(int lDocumentID)
        {
            return vault.Read(d => d.FileById(lDocumentID).SharedFolderIds.Count);
        }

        // Local copy.

        public string GetLocalPath(int lFolderID)
        {
            return vault.Read(d => d.FileLocalPath(d.FileById(id), lFolderID));
        }

        // The local copy's date; null when there is none.
        public object GetLocalFileDate(ref object poFolderIDorPath)
        {
            string local = LocalCopy(poFolderIDorPath);
            return local == null ? null : (object)File.GetLastWriteTime(local);
        }

        public int GetLocalFileSize(ref object poFolderIDorPath)
        {
            return (int)GetLocalFileSize2(ref poFolderIDorPath);
        }

        public long GetLocalFileSize2(ref object poFolderIDorPath)
        {
            string local = LocalCopy(poFolderIDorPath);
            return local == null ? 0 : new FileInfo(local).Length;
        }

        // The version of the local copy; -1 when there is none.
        public int GetLocalVersionNo(ref object poFolderIDorPath)
        {
            return LocalCopy(poFolderIDorPath) == null ? -1 : Data(f => f.LocalVersion);
        }

        public int GetLocalVersionNo2(ref object poFolderIDorPath, out bool pbOverwrittenLatestVersion)
        {
            pbOverwrittenLatestVersion = false;
            return GetLocalVersionNo(ref poFolderIDorPath);
        }

        // Copies a version (number, revision name, or null/0 = latest) to a path: a folder path
        // ending with a separator (the file keeps its name, or takes bsNewName), a full file path,
        // or a folder id / null for the local view (EdmGet_Refs also gets the references there).
        // A copy checked out by the user in the local view is left as it is. On return
        // poPathOrFolderID holds the path written.
        public void GetFileCopy(int hParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags, string bsNewName)
        {
            object versionArg = poVersionNoOrRevisionName;
            string path = poPathOrFolderID as string;
            int userId = vault.UserId;
            Func<FileData, VersionData> pick = file =>
            {
                RevisionData revision = versionArg is string ? file.Revisions.Find(r => VaultData.Same(r.Name, (string)versionArg)) : null;
                int versionNo;
                VersionData version = file.GetVersion(revision != null ? revision.Version
                    : versionArg == null || (versionArg is string && !int.TryParse((string)versionArg, out versionNo)) ? 0 : Convert.ToInt32(versionArg));
                if (version == null)
                {
                    FileOps.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
                }
                return version;
            };
            if (string.IsNullOrEmpty(path))
            {
                // Into the local view (this changes the recorded local versions).
                int folderId = poPathOrFolderID == null || path != null ? 0 : Convert.ToInt32(poPathOrFolderID);
                poPathOrFolderID = vault.Write(d =>
                {
                    FileData file = FileOps.Find(d, id);
                    VersionData version = pick(file);
                    List<FileData> files = new List<FileData> { file };
                    if ((lEdmGetFlags & (int)EdmGetFlag.EdmGet_Refs) != 0)
                    {
                        files.AddRange(version.References.Select(r => d.FileById(r.FileId)).Where(f => f != null && f.GetVersion(0) != null));
                    }
                    foreach (FileData f in files.Where(f => f.LockedByUserId != userId))
                    {
                        d.CopyToLocal(f, f == file ? version.No : 0, f == file ? folderId : 0);
                    }
                    return (object)d.FileLocalPath(file, folderId);
                });
                return;
            }
            poPathOrFolderID = vault.Read(d =>
            {
                FileData file = FileOps.Find(d, id);
                VersionData version = pick(file);
                if (path.EndsWith("\\") || path.EndsWith("/") || Directory.Exists(path))
                {
                    path = Path.Combine(path, string.IsNullOrEmpty(bsNewName) ? file.Name : bsNewName);
                }
                d.CopyVersionTo(version, path);
                return path;
            });
        }

        // Size and date of the latest version in the vault.
        public void InternalGetFileSizeAndDate(out long plSize, out object poFileDate)
        {
            VersionData latest = Data(f => f.GetVersion(0));
            plSize = latest == null ? 0 : latest.Size;
            poFileDate = latest == null ? (object)null : latest.Date.ToLocalTime();
        }

        // Versions.

        public int CurrentVersion
        {
            get { return Data(f => f.LatestVersionNo); }
        }

        public int HighestReadableVersion
        {
            get { return IntGetHighestAccessibleVersion(0); }
        }

        // The latest version the user may read (vault permission 11 = get latest version). The
        // store keeps no version rights per folder.
        public int IntGetHighestAccessibleVersion(int lParentFolderID)
        {
            bool getLatest = vault.GetLoggedInUserSVPermission(11);
            return Data(f => f.HighestAccessibleVersion(getLatest));
        }

        public IEdmPos5 GetFirstVersionPosition()
        {
            return new PosObject(Data(f => f.Versions.Select(v => (object)new VersionObject(vault, id, v.No)).ToList()));
        }

        public object GetNextVersion(IEdmPos5 poPos)
        {
            return PosObject.Next(poPos);
        }

        public IEdmVersion5 GetVersion(int lVersionNo)
        {
            if (Data(f => f.GetVersion(lVersionNo)) == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
            }
            return new VersionObject(vault, id, lVersionNo);
        }

        // Reads the file's record; a file deleted meanwhile is reported as not found.
        internal T Data<T>(Func<FileData, T> query)
        {
            return vault.Read(d => query(FileOps.Find(d, id)));
        }

        // The path of the local copy in a folder (id, path or 0 = the file's own folder); null when there is none.
        private string LocalCopy(object folderIdOrPath)
        {
            return vault.Read(d =>
            {
                FileData file = d.FileById(id);
                FolderData folder = folderIdOrPath is string ? d.FolderByPath((string)folderIdOrPath) : null;
                return d.LocalCopyPath(file, folder != null ? folder.Id : folderIdOrPath is int ? (int)folderIdOrPath : 0);
            });
        }
    }
}
