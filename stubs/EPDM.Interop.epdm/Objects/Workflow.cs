// Stand-in for the vault client API: workflows, states, transitions and the batch state change.
using System;
using System.Collections.Generic;

namespace EPDM.Interop.epdm.Server
{
    internal class WorkflowObject : IEdmWorkflow5, IEdmWorkflow6
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public WorkflowObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return vault.Read(d => d.WorkflowById(id).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Workflow; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public IEdmState5 GetState(object oNameOrID)
        {
            throw Todo.NotDone();
        }
    }

    internal class StateObject : IEdmState5, IEdmState6
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public StateObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { return vault.Read(d => d.StateById(id).Name); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_State; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public string IconName
        {
            get { return vault.Read(d => d.StateById(id).IconName); }
        }

        public int WorkflowID
        {
            get
            {
                return vault.Read(d => { WorkflowData w; d.StateById(id, out w); return w.Id; });
            }
        }

        public IEdmPos5 GetFirstTransitionPosition(bool bIncludeRevoke)
        {
            throw Todo.NotDone();
        }

        public object GetNextTransition(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }
    }

    internal class TransitionObject : IEdmTransition10
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public TransitionObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Transition; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public IEdmState5 FromState
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmState5 ToState
        {
            get { throw Todo.NotDone(); }
        }

        public bool Authentication
        {
            get { throw Todo.NotDone(); }
        }

        public EdmTransitionType TransitionType
        {
            get { throw Todo.NotDone(); }
        }

        public bool CheckPermission()
        {
            throw Todo.NotDone();
        }

        public bool CheckProjectPermission(int lProjectID)
        {
            throw Todo.NotDone();
        }

        public void GetParallelTransitionInfo(int lDocID, int lProjID, out int plRequired, out int plDone, out bool pbIsRevoke)
        {
            throw Todo.NotDone();
        }

        public void Refresh()
        {
            throw Todo.NotDone();
        }
    }

    // The batch state change utility (EdmUtil_BatchChangeState).
    internal class BatchChangeStateObject : IEdmBatchChangeState3, IEdmBatchChangeState4, IEdmBatchChangeState5, IEdmRefItemContainer
    {
        private readonly EdmVault5Class vault;

        public BatchChangeStateObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public string Comment
        {
            set { throw Todo.NotDone(); }
        }

        public void AddFile(int lFileID, int lFolderID)
        {
            throw Todo.NotDone();
        }

        public bool CreateTree(string bsTransition)
        {
            throw Todo.NotDone();
        }

        public bool CreateTreeForRevoke(string bsTransition)
        {
            throw Todo.NotDone();
        }

        public void IncludeParentsForRevokeTree(bool bInclude)
        {
            throw Todo.NotDone();
        }

        public void ChangeState(int hParentWnd, EdmCallback poCallback)
        {
            throw Todo.NotDone();
        }

        public void ChangeState2(int hParentWnd, string bsPasswd, EdmCallback poCallback)
        {
            throw Todo.NotDone();
        }

        public void GetItems(EdmRefItemType eType, out object[] ppoItems)
        {
            throw Todo.NotDone();
        }
    }
}
