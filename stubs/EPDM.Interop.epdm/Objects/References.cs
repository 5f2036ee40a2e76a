// Stand-in for the vault client API: reference-tree nodes and the result items of batch operations.
using System;
using System.Collections.Generic;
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
    // One item of a batch's reference tree (check-in, get, change state, ...): a file (or an error)
    // with its properties and its child items. Batches fill it as they build their trees.
    internal class RefItemObject : IEdmRefItem, IEdmRefItemInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int folderId;
        private readonly Dictionary<int, object> properties = new Dictionary<int, object>();
        private readonly Dictionary<int, object> internalProperties = new Dictionary<int, object>();

        public RefItemObject(EdmVault5Class vault, int fileId, int folderId)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.folderId = folderId;
            Children = new List<RefItemObject>();
            Drawings = new List<RefItemObject>();
        }

        public int FileId
        {
            get { return fileId; }
        }

        public int FolderId
        {
            get { return folderId; }
        }

        // Child items: referenced files (EdmRef_File = 1) and drawings referencing this one (2).
        public List<RefItemObject> Children { get; private set; }
        public List<RefItemObject> Drawings { get; private set; }

        public RefItemObject Set(EdmRefItemProperty property, object value)
        {
            properties[(int)property] = value;
            return this;
        }

        public RefItemObject SetInternal(int key, object value)
        {
            internalProperties[key] = value;
            return this;
        }

        public object Get(EdmRefItemProperty property)
        {
            object value;
            return properties.TryGetValue((int)property, out value) ? value : null;
        }

        public void GetProperty(EdmRefItemProperty eProperty, out object poValue)
        {
            poValue = Get(eProperty);
        }

        public void GetRefs(EdmRefType eType, out object[] ppoRefs)
        {
            ppoRefs = ((int)eType == 2 ? Drawings : Children).ToArray();
        }

        // Internal keys (1001 cut-list type, 1002 shared); null when not set.
        public void GetPropertyInternal(int lKey, out object poValue)
        {
            internalProperties.TryGetValue(lKey, out poValue);
        }
    }
}
