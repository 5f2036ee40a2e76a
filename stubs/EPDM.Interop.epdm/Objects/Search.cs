// Stand-in for the vault client API: search and its results.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal class SearchObject : IEdmSearch5, IEdmSearch6, IEdmSearch9
    {
        private readonly EdmVault5Class vault;

        public SearchObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public int StartFolderID
        {
            get { throw Todo.NotDone(); }
            set { throw Todo.NotDone(); }
        }

        public bool FindFiles
        {
            set { throw Todo.NotDone(); }
        }

        public bool FindFolders
        {
            set { throw Todo.NotDone(); }
        }

        public bool FindLockedFiles
        {
            set { throw Todo.NotDone(); }
        }

        public bool FindUnlockedFiles
        {
            set { throw Todo.NotDone(); }
        }

        public bool Recursive
        {
            set { throw Todo.NotDone(); }
        }

        public void AddVariable(ref object poVarIDorName, ref object poValue)
        {
            throw Todo.NotDone();
        }

        public void AddMultiVariableCondition(string[] pbsVariableNames, string bsValue)
        {
            throw Todo.NotDone();
        }

        public void SetToken(EdmSearchToken eToken, object oValue)
        {
            throw Todo.NotDone();
        }

        public void Clear()
        {
            throw Todo.NotDone();
        }

        // Null after the last result.
        public IEdmSearchResult5 GetFirstResult()
        {
            throw Todo.NotDone();
        }

        public IEdmSearchResult5 GetNextResult()
        {
            throw Todo.NotDone();
        }
    }

    // A found file or folder; DB-backed by its type, id and parent folder.
    internal class SearchResultObject : IEdmSearchResult5, IEdmSearchResult6
    {
        private readonly EdmVault5Class vault;
        private readonly EdmObjectType type;
        private readonly int id;
        private readonly int parentFolderId;

        public SearchResultObject(EdmVault5Class vault, EdmObjectType type, int id, int parentFolderId)
        {
            this.vault = vault;
            this.type = type;
            this.id = id;
            this.parentFolderId = parentFolderId;
        }

        public int ID
        {
            get { return id; }
        }

        public EdmObjectType ObjectType
        {
            get { return type; }
        }

        public int ParentFolderID
        {
            get { return parentFolderId; }
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public string Path
        {
            get { throw Todo.NotDone(); }
        }

        public object FileDate
        {
            get { throw Todo.NotDone(); }
        }

        public int FileSize
        {
            get { throw Todo.NotDone(); }
        }

        public long FileSize2
        {
            get { throw Todo.NotDone(); }
        }

        public int LockedByUserID
        {
            get { throw Todo.NotDone(); }
        }

        public string LockedByUserName
        {
            get { throw Todo.NotDone(); }
        }

        public string StateName
        {
            get { throw Todo.NotDone(); }
        }

        public int Version
        {
            get { throw Todo.NotDone(); }
        }
    }
}
