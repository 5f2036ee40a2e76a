// Stand-in for the vault client API: the vault's workflow manager.
using System;
using System.Linq;
using EPDM.Interop.EPDMResultCode;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public IEdmPos5 GetFirstWorkflowPosition()
        {
            return new PosObject(Read(d => d.Workflows.ConvertAll(w => (object)new WorkflowObject(this, w.Id))));
        }

        public IEdmWorkflow6 GetNextWorkflow(IEdmPos5 poPos)
        {
            return (IEdmWorkflow6)PosObject.Next(poPos);
        }

        // IEdmWorkflow5 on the vault: looks a state up in any workflow, by id or by name.
        public IEdmState5 GetState(object oNameOrID)
        {
            StateData state = Read(d => oNameOrID is int
                ? d.StateById((int)oNameOrID)
                : d.Workflows.SelectMany(w => w.States).FirstOrDefault(s => VaultData.Same(s.Name, oNameOrID as string)));
            if (state == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_STATE_NOT_FOUND);
            }
            return new StateObject(this, state.Id);
        }

        public bool[] GetTransitionCommentPermissions(int lUserID, int[] plFileIDs, string[] pbsTransitionNames)
        {
            throw Todo.NotDone();
        }
    }
}
