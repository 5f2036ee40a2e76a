// Stand-in for the vault client API: check-out and check-in of a file.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public bool IsLocked
        {
            get { throw Todo.NotDone(); }
        }

        public string LockPath
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmUser5 LockedByUser
        {
            get { throw Todo.NotDone(); }
        }

        public int LockedByUserID
        {
            get { throw Todo.NotDone(); }
        }

        public string LockedOnComputer
        {
            get { throw Todo.NotDone(); }
        }

        public void LockFile(int lParentFolderID, int hParentWnd, int lEdmLockFlags)
        {
            throw Todo.NotDone();
        }

        public void UndoLockFile(int hParentWnd, bool bKeepLocalCopy)
        {
            throw Todo.NotDone();
        }

        public void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags, object poIEdmRefCallback)
        {
            throw Todo.NotDone();
        }
    }
}
