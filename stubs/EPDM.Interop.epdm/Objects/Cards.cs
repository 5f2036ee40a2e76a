// Stand-in for the vault client API: data cards and their controls. DB-backed: each keeps only
// the vault and its id.
using System;
using EPDM.Interop.EdmInternal;

namespace EPDM.Interop.epdm.Server
{
    internal class CardObject : IEdmCard6, IEdmCard7, IEdmCardInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public CardObject(EdmVault5Class vault, int id)
        {
            this.vault = vault;
            this.id = id;
        }

        public int Webview
        {
            get { throw Todo.NotDone(); }
        }

        public IEdmPos5 GetFirstControlPosition()
        {
            throw Todo.NotDone();
        }

        public object GetNextControl(IEdmPos5 poPos)
        {
            throw Todo.NotDone();
        }

        public void GetAllControlsWithSpecialVal(int lDocumentID, out object[] ppControlsList)
        {
            throw Todo.NotDone();
        }
    }

    internal class CardControlObject : IEdmCardControl6, IEdmCardControl7, IEdmCardControlInternal, IEdmWebCardControlInternal
    {
        private readonly EdmVault5Class vault;
        private readonly int id;

        public CardControlObject(EdmVault5Class vault, int id)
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
            get { return EdmObjectType.EdmObject_CardControl; }
        }

        public EdmCardControlType ControlType
        {
            get { throw Todo.NotDone(); }
        }

        public string Name
        {
            get { throw Todo.NotDone(); }
        }

        public bool IsReadOnly
        {
            get { throw Todo.NotDone(); }
        }

        public bool IsMultiLine
        {
            get { throw Todo.NotDone(); }
        }

        public bool UpdatesAllConfigurations
        {
            get { throw Todo.NotDone(); }
        }

        public int VariableID
        {
            get { throw Todo.NotDone(); }
        }

        public EdmVariableType GetValidation(out object poMin, out object poMax)
        {
            throw Todo.NotDone();
        }

        public bool GetControlVariableList(int lFileID, out string[] ppoStrings)
        {
            throw Todo.NotDone();
        }

        public void GetParentInfo(out int plParentCtrlID, out int plPageNo)
        {
            throw Todo.NotDone();
        }

        // IEdmCardControlInternal.

        public bool ControlledByVariable
        {
            get { throw Todo.NotDone(); }
        }

        public int ControlledByVariableID
        {
            get { throw Todo.NotDone(); }
        }

        public bool ControlledByVariableList(out string[] pVariableValues)
        {
            throw Todo.NotDone();
        }

        public bool TabControlledByUserName
        {
            get { throw Todo.NotDone(); }
        }

        public bool TabControlledByGroupName
        {
            get { throw Todo.NotDone(); }
        }

        public bool ShowInWeb
        {
            get { throw Todo.NotDone(); }
        }

        public bool GetCardListValuesInfo(string pVariableItems, out CardListValuesInfo[] pCardListValues)
        {
            throw Todo.NotDone();
        }

        // IEdmWebCardControlInternal.

        public int Position
        {
            get { throw Todo.NotDone(); }
        }

        public int FrameID
        {
            get { throw Todo.NotDone(); }
        }

        public int FlatIndex
        {
            get { throw Todo.NotDone(); }
        }

        public string Label
        {
            get { throw Todo.NotDone(); }
        }
    }
}
