// Stand-in for the vault client API: reference-tree nodes and the result items of batch operations.
using System;
using EPDM.Interop.EdmInternal;

namespace EPDM.Interop.epdm.Server
{
    // A node of IEdmFile5.GetReferenceTree; DB-backed by file and folder id.
    internal class ReferenceObject : IEdmReference10
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int folderId;

        public ReferenceObject(EdmVault5Class vault, int fileId, int folderId)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.folderId = folderId;
        }

        public int FileID
        {
            get { return fileId; }
        }

        public int EdmRefFlags
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmFile5 File
        {
            get { throw Todo.NotDone(); }
        }

        public string FoundPath
        {
            get { throw Todo.NotDone(); }
        }

        public bool IsLocked
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmUser5 LockedByUser
        {
            get { throw Todo.NotDone(); }
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public int VersionLocal
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmPos5 GetFirstChildPosition(ref string pbsProjectName, bool bIsTopLevel, bool bShowExtRefs, int lEdmRefFlags)
        {
            throw Todo.NotDone();
        }

        public object GetNextChild(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }
    }

    // One item (file) of a batch operation, with its result.
    internal class RefItemObject : IEdmRefItem, IEdmRefItemInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int folderId;

        public RefItemObject(EdmVault5Class vault, int fileId, int folderId)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.folderId = folderId;
        }

        public void GetProperty(EdmRefItemProperty eProperty, out object poValue)
        {
            throw Todo.NotDone();
        }

        public void GetRefs(EdmRefType eType, out object[] ppoRefs)
        {
            throw Todo.NotDone();
        }

        public void GetPropertyInternal(int lKey, out object poValue)
        {
            throw Todo.NotDone();
        }
    }
}
