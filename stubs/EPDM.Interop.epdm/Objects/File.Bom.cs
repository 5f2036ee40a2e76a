// Stand-in for the vault client API: a file's bills of materials and cut lists.
using System;
using System.Linq;

namespace EPDM.Interop.epdm.Server
{
    internal partial class FileObject
    {
        // BOM view flags set on this file object; its computed BOMs follow them.
        private bool bomPartsOnly;
        private bool bomFlattened;

        // The store keeps no cut lists.
        public bool HasCutlistItems
        {
            get { return false; }
        }

        public bool SetBOMViewPartsOnly
        {
            set { bomPartsOnly = value; }
        }

        public bool SetBOMViewFlattened
        {
            set { bomFlattened = value; }
        }

        // The store keeps no cut lists, so no file is one (0).
        public int GetCutlistTypeID(int lDocumentID)
        {
            return 0;
        }

        // The saved BOMs made from this file; none gives an empty array.
        public void GetDerivedBOMs(out EdmBomInfo[] ppoBoms)
        {
            ppoBoms = vault.Read(d => d.Boms.Where(b => b.FileId == id)
                .Select(b => new EdmBomInfo { mbsBomName = b.Name, meType = (EdmBomType)b.Type, mlBomID = b.Id }).ToArray());
        }

        // The computed BOM of a layout (id or name) for a version (0 = latest) in a configuration
        // ("" = the references of all configurations).
        public IEdmBomView GetComputedBOM(object oBomLayoutNameOrID, int lVersionNo, string bsConfiguration, int lEdmBomFlags)
        {
            bool asBuilt = (lEdmBomFlags & (int)EdmBomFlag.EdmBf_AsBuilt) != 0;
            return vault.Read(d => BomViews.Build(d, BomViews.Layout(d, oBomLayoutNameOrID), Data(f => f), lVersionNo,
                bsConfiguration, asBuilt, bomPartsOnly, bomFlattened));
        }
    }
}
