// Stand-in for the vault client API: a file's workflow state and transitions.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        // Null for a file outside any workflow.
        public IEdmState5 CurrentState
        {
            get
            {
                int stateId = Data(f => f.StateId);
                return stateId == 0 ? null : new StateObject(vault, stateId);
            }
        }

        // A file without a checked-in version is in the private state.
        public bool PrivateStateFile
        {
            get { return Data(f => f.Versions.Count == 0); }
        }

        public DateTime LastTransitionDate
        {
            get { return Data(f => f.StateDate == DateTime.MinValue ? DateTime.MinValue : f.StateDate.ToLocalTime()); }
        }

        public void GetAvailableTransitions(int lDocID, int lFolderID, out object[] ppoTransitions)
        {
            throw Todo.NotDone();
        }
    }
}
