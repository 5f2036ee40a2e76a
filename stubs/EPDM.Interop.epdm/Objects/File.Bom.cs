// Stand-in for the vault client API: a file's bills of materials and cut lists.
using System;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        public bool HasCutlistItems
        {
            get { throw Todo.NotDone(); }
        }

        public bool SetBOMViewPartsOnly
        {
            set { throw Todo.NotDone(); }
        }

        public bool SetBOMViewFlattened
        {
            set { throw Todo.NotDone(); }
        }

        public int GetCutlistTypeID(int lDocumentID)
        {
            throw Todo.NotDone();
        }

        public void GetDerivedBOMs(out EdmBomInfo[] ppoBoms)
        {
            throw Todo.NotDone();
        }
    }
}
