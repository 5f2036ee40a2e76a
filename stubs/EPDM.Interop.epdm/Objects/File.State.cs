// Stand-in for the vault client API: a file's workflow state and transitions.
using System;
using System.Linq;
using EPDM.Interop.EPDMResultCode;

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

        // The transitions leaving the file's current state (the caller asks which the user may run).
        public void GetAvailableTransitions(int lDocID, int lFolderID, out object[] ppoTransitions)
        {
            ppoTransitions = vault.Read(d =>
            {
                FileData file = d.FileById(lDocID == 0 ? id : lDocID);
                if (file == null)
                {
                    Errors.Throw(EdmResultErrorCodes_e.E_EDM_INVALID_FILE_ID);
                }
                return d.TransitionsFrom(file.StateId).Select(t => (object)new TransitionObject(vault, t.Id)).ToArray();
            });
        }
    }
}
