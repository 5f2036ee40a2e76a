// Stand-in for the vault client API: the file object (name, id, paths, folders, local copy, size
// and date, versions). DB-backed: it keeps only the vault and its id.
using System;
using EPDM.Interop.EdmInternal;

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
            get { throw Todo.NotDone(); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_File; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public EdmFileType FileType
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmObject5 Category
        {
            get { throw Todo.NotDone(); }
        }

        public bool ToolboxPart
        {
            get { throw Todo.NotDone(); }
            set { throw Todo.NotDone(); }
        }

        public void Refresh()
        {
            throw Todo.NotDone();
        }

        public void Rename(int hParentWnd, string bsNewName, bool bEvenIfUnlocked)
        {
            throw Todo.NotDone();
        }

        // Folders the file is in.

        public IEdmPos5 GetFirstFolderPosition()
        {
            throw Todo.NotDone();
        }

        public IEdmFolder5 GetNextFolder(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }

        public int GetSharedCount(int lDocumentID)
        {
            throw Todo.NotDone();
        }

        // Local copy.

        public string GetLocalPath(int lFolderID)
        {
            throw Todo.NotDone();
        }

        public object GetLocalFileDate(ref object poFolderIDorPath)
        {
            throw Todo.NotDone();
        }

        public int GetLocalFileSize(ref object poFolderIDorPath)
        {
            throw Todo.NotDone();
        }

        public long GetLocalFileSize2(ref object poFolderIDorPath)
        {
            throw Todo.NotDone();
        }

        public int GetLocalVersionNo(ref object poFolderIDorPath)
        {
            throw Todo.NotDone();
        }

        public int GetLocalVersionNo2(ref object poFolderIDorPath, out bool pbOverwrittenLatestVersion)
        {
            throw Todo.NotDone();
        }

        public void GetFileCopy(int hParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags, string bsNewName)
        {
            throw Todo.NotDone();
        }

        public void InternalGetFileSizeAndDate(out long plSize, out object poFileDate)
        {
            throw Todo.NotDone();
        }

        // Versions.

        public int CurrentVersion
        {
            get { throw Todo.NotDone(); }
        }

        public int HighestReadableVersion
        {
            get { throw Todo.NotDone(); }
        }

        public int IntGetHighestAccessibleVersion(int lParentFolderID)
        {
            throw Todo.NotDone();
        }

        public IEdmPos5 GetFirstVersionPosition()
        {
            throw Todo.NotDone();
        }

        public object GetNextVersion(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }

        public IEdmVersion5 GetVersion(int lVersionNo)
        {
            throw Todo.NotDone();
        }
    }
}
