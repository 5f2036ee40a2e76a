// Stand-in for the vault client API: a file's workflow state and transitions.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public IEdmState5 CurrentState
        {
            get { throw Todo.NotDone(); }
        }

        public bool PrivateStateFile
        {
            get { throw Todo.NotDone(); }
        }

        public DateTime LastTransitionDate
        {
            get { throw Todo.NotDone(); }
        }

        public void GetAvailableTransitions(int lDocID, int lFolderID, out object[] ppoTransitions)
        {
            throw Todo.NotDone();
        }
    }
}
