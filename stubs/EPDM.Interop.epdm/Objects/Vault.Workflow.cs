// Stand-in for the vault client API: the vault's workflow manager.
using System;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.epdm
{
    public partial class EdmVault5Class
    {
        public IEdmPos5 GetFirstWorkflowPosition()
        {
            throw Todo.NotDone();
        }

        public IEdmWorkflow6 GetNextWorkflow(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }

        // IEdmWorkflow5 on the vault: looks a state up in any workflow.
        public IEdmState5 GetState(object oNameOrID)
        {
            throw Todo.NotDone();
        }

        public bool[] GetTransitionCommentPermissions(int lUserID, int[] plFileIDs, string[] pbsTransitionNames)
        {
            throw Todo.NotDone();
        }
    }
}
