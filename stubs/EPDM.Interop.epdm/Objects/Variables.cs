// Stand-in for the vault client API: variables, their values per file, and the batch update.
using System;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_VariableMgr / EdmUtil_Var.
    internal class VariableMgrObject : IEdmVariableMgr7
    {
        private readonly EdmVault5Class vault;

        public VariableMgrObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public IEdmVariable5 GetVariable(ref object poIDorName)
        {
            throw Todo.NotDone();
        }
    }

    // DB-backed: keeps only the vault and its id.
    internal class VariableObject : IEdmVariable5
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public VariableObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int ID
        {
            get { return id; }
        }

        public EdmObjectType ObjectType
        {
            get { return EdmObjectType.EdmObject_Variable; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public int Flags
        {
            get { throw Todo.NotDone(); }
        }

        public EdmVariableType VariableType
        {
            get { throw Todo.NotDone(); }
        }
    }

    // The variable values of one file (IEdmFile5.GetEnumeratorVariable).
    internal class EnumeratorVariableObject : IEdmEnumeratorVariable9, IEdmEnumeratorVariable10
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;

        public EnumeratorVariableObject(EdmVault5Class vault, int fileId)
        {
            this.vault = vault;
            this.fileId = fileId;
        }

        public void GetVar(string bsVarName, string bsCfgName, out object poRetValue)
        {
            throw Todo.NotDone();
        }

        public void GetVar2(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue)
        {
            throw Todo.NotDone();
        }

        public void GetVarAsText(string bsVarName, string bsCfgName, int lFolderID, out object poRetValue)
        {
            throw Todo.NotDone();
        }

        public void GetVersionVars(int lVersion, int lFolderID, out object[] ppoRetVars, out string[] ppoRetConfs, ref EdmGetVarData poRetDat)
        {
            throw Todo.NotDone();
        }

        public void CloseFile(bool bFlush)
        {
            throw Todo.NotDone();
        }
    }

    // EdmUtil_BatchUpdate.
    internal class BatchUpdateObject : IEdmBatchUpdate2
    {
        private readonly EdmVault5Class vault;

        public BatchUpdateObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void SetVar(int lFileID, int lVariableID, ref object poValue, string bsConfiguration, int lEdmBatchFlags)
        {
            throw Todo.NotDone();
        }

        public int CommitUpdate(out EdmBatchError2[] ppoErrors, object poCallback)
        {
            throw Todo.NotDone();
        }
    }
}
