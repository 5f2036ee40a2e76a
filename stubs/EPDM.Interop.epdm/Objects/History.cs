// Stand-in for the vault client API: versions, revisions and the history utility.
using System;

namespace EPDM.Interop.epdm.Server
{
    // One version of a file; DB-backed by file id and version number.
    internal class VersionObject : IEdmVersion5, IEdmVersion7
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int versionNo;

        public VersionObject(EdmVault5Class vault, int fileId, int versionNo)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.versionNo = versionNo;
        }

        public int VersionNo
        {
            get { return versionNo; }
        }

        public string Comment
        {
            get { throw Todo.NotDone(); }
        }

        public object FileDate
        {
            get { throw Todo.NotDone(); }
        }

        public bool HasRevision
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmPos5 GetFirstRevisionPosition()
        {
            throw Todo.NotDone();
        }

        public IEdmRevision5 GetNextRevision(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }
    }

    internal class RevisionObject : IEdmRevision5
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public RevisionObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }
    }

    // The history utility (EdmUtil_History).
    internal class HistoryObject : IEdmHistory, IEdmHistory5
    {
        private readonly EdmVault5Class vault;

        public HistoryObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void AddFile(int lFileID)
        {
            throw Todo.NotDone();
        }

        public void GetHistory(out EdmHistoryItem[] ppoRetHistory, int lEdmHistoryFlags)
        {
            throw Todo.NotDone();
        }

        public void GetSortedHistory2(ref EdmHistoryItem2[] ppoRetHistory, int lEdmHistoryFlags)
        {
            throw Todo.NotDone();
        }

        public string GetEventDescription2(ref EdmHistoryItem2 poHistoryItem, EdmLangCode eLanguage)
        {
            throw Todo.NotDone();
        }
    }
}
