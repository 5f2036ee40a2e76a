// Stand-in for the vault client API: the file object (name, id, paths, folders, local copy, size
// and date, versions). DB-backed: it keeps only the vault and its id.
using System;
using System.IO;
using System.Linq;
using EPDM.Interop.EdmInternal;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject : IEdmFile5, IEdmFile8, IEdmFile9, IEdmFile10, IEdmFile11, IEdmFile12,
        IEdmFile13, IEdmFile15, IEdmFile17, IEdmEnumeratorVersion5, IEdmFileInternal
    {
        private readonly EdmVault5Class vault;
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
            get { return Data(f => f.Name.EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase) ? EdmFileType.EdmFileType_SolidWorks_Drawing : EdmFileType.EdmFileType_Unknown); }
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

        public int GetSharedCount(int lDocumentID)
        {
            return vault.Read(d => 1 + d.FileById(lDocumentID).SharedFolderIds.Count);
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

        // Only the form the preview needs: a version (null or 0 = latest) copied into a folder given
        // as a path ending with a separator (under its name, or bsNewName), dated as the version.
        public void GetFileCopy(int hParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags, string bsNewName)
        {
            string folder = poPathOrFolderID as string;
            if (folder == null || !(folder.EndsWith("\\") || folder.EndsWith("/")))
            {
                throw Todo.NotDone();
            }
            int versionNo = poVersionNoOrRevisionName == null ? 0 : Convert.ToInt32(poVersionNoOrRevisionName);
            VersionData version = Data(f => f.GetVersion(versionNo));
            if (version == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_REVISION_NUMBER);
            }
            string target = Path.Combine(folder, string.IsNullOrEmpty(bsNewName) ? Name : bsNewName);
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            if (File.Exists(target))
            {
                File.SetAttributes(target, FileAttributes.Normal);
            }
            File.Copy(vault.Read(d => d.ContentFilePath(version)), target, true);
            File.SetLastWriteTimeUtc(target, version.Date);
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
            get { return Data(f => f.LatestVersionNo); }
        }

        public int IntGetHighestAccessibleVersion(int lParentFolderID)
        {
            return Data(f => f.LatestVersionNo);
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
            return vault.Read(d =>
            {
                FileData file = d.FileById(id);
                if (file == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_FILE_NOT_FOUND);
                }
                return query(file);
            });
        }

        // The path of the local copy in a folder (id, path or 0 = the file's own folder); null when there is none.
        private string LocalCopy(object folderIdOrPath)
        {
            return vault.Read(d =>
            {
                FileData file = d.FileById(id);
                FolderData folder = folderIdOrPath is string ? d.FolderByPath((string)folderIdOrPath) : null;
                string local = d.FileLocalPath(file, folder != null ? folder.Id : folderIdOrPath is int ? (int)folderIdOrPath : 0);
                return file.LocalVersion > 0 && File.Exists(local) ? local : null;
            });
        }
    }
}
