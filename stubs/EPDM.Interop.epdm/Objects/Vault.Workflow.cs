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
            StateData state = Read(d => d.FindState(oNameOrID));
            if (state == null)
            {
                Errors.Throw(EdmResultErrorCodes_e.E_EDM_STATE_NOT_FOUND);
            }
            return new StateObject(this, state.Id);
        }

        // Row-major by file: [file * names + name] is true when the user must give a comment to run
        // the transition of that name from the file's current state (false where the file has none).
        public bool[] GetTransitionCommentPermissions(int lUserID, int[] plFileIDs, string[] pbsTransitionNames)
        {
            int[] files = plFileIDs ?? new int[0];
            string[] names = pbsTransitionNames ?? new string[0];
            return Read(d =>
            {
                bool[] result = new bool[files.Length * names.Length];
                for (int f = 0; f < files.Length; f++)
                {
                    FileData file = d.FileById(files[f]);
                    for (int n = 0; file != null && n < names.Length; n++)
                    {
                        TransitionData t = TransitionRules.Find(d, file, names[n]);
                        result[f * names.Length + n] = t != null && TransitionRules.CommentRequired(d, t, lUserID);
                    }
                }
                return result;
            });
        }
    }
}
