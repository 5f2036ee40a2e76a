// Stand-in for the vault client API: check-out and check-in of a file.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public bool IsLocked
        {
            get { return Data(f => f.IsLocked); }
        }

        public string LockPath
        {
            get { return Data(f => f.IsLocked ? f.LockPath : null); }
        }

        public IEdmUser5 LockedByUser
        {
            get
            {
                int userId = Data(f => f.LockedByUserId);
                return userId == 0 ? null : new UserObject(vault, userId);
            }
        }

        public int LockedByUserID
        {
            get { return Data(f => f.LockedByUserId); }
        }

        public string LockedOnComputer
        {
            get { return Data(f => f.IsLocked ? f.LockedOnMachine : null); }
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
