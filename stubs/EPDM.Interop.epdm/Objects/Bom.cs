// Stand-in for the vault client API: bills of materials.
using System;
using EPDM.Interop.EdmInternal;

namespace EPDM.Interop.epdm.Server
{
    // EdmUtil_BomMgr.
    internal class BomMgrObject : IEdmBomMgr, IEdmBomMgr2, IEdmBomMgr4
    {
        private readonly EdmVault5Class vault;

        public BomMgrObject(EdmVault5Class vault)
        {
            this.vault = vault;
        }

        public void GetBomLayouts2(out EdmBomLayout2[] ppoRetLayouts)
        {
            throw Todo.NotDone();
        }

        public bool CanSeeBomLayout(int lLayoutID, int lUserID)
        {
            throw Todo.NotDone();
        }

        public EdmBomDefaultSetting GetBomDefaultSetting(int lLayoutID)
        {
            throw Todo.NotDone();
        }
    }

    // A saved BOM (GetObject(EdmObject_BOM)); DB-backed.
    internal class BomObject : IEdmBom, IEdmObject5
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public BomObject(EdmVault5Class vault, int id)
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
            get { return EdmObjectType.EdmObject_BOM; }
        }

        public IEdmVault5 Vault
        {
            get { return vault; }
        }
    }

    // The rows and columns of a BOM; DB-backed by its id.
    internal class BomViewObject : IEdmBomView
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public BomViewObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public void GetColumns(out EdmBomColumn[] ppoColumns)
        {
            throw Todo.NotDone();
        }

        public void GetRows(out object[] ppoRows)
        {
            throw Todo.NotDone();
        }
    }

    // One BOM row.
    internal class BomCellObject : IEdmBomCell, IEdmBomCell2, IEdmBomCellInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int fileId;
        private readonly int treeLevel;

        public BomCellObject(EdmVault5Class vault, int fileId, int treeLevel)
        {
            this.vault = vault;
            this.fileId = fileId;
            this.treeLevel = treeLevel;
        }

        public int GetTreeLevel()
        {
            return treeLevel;
        }

        public string GetPathName()
        {
            throw Todo.NotDone();
        }

        public void GetVar(int lVariableID, EdmBomColumnType eColumnType, out object poValue, out object poComputedValue, out string pbsConfiguration, out bool pbReadOnly)
        {
            throw Todo.NotDone();
        }

        public bool IsVirtual()
        {
            throw Todo.NotDone();
        }

        public int Type
        {
            get { throw Todo.NotDone(); }
        }

        public int Flag
        {
            get { throw Todo.NotDone(); }
        }
    }
}
