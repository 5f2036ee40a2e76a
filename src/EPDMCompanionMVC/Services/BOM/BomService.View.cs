using System;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Services.BOM
{
    /// <summary>
    /// Which version of the referenced files a BOM shows; the value is BomFilter.Mode. Released
    /// takes each child's latest version, Viewed the version the shown file's references record.
    /// </summary>
    public enum SWRefBomRefVersion
    {
        Released = 0,
        Viewed = 1
    }

    public partial class BomService
    {
        /// <summary>
        /// Opens the BOM view (an IEdmBomView) of a file for a BOM, configuration and mode; null
        /// when it cannot be had. Every COM object taken on the way is added to holder.
        /// A computed BOM is the layout's BOM of the file version versionNumber (0 = the latest;
        /// the version shown is returned), as built when mode is Viewed; any other BOM is a
        /// derived one, opened by its ID, in its current version.
        /// </summary>
        private static object GetBomView(IEdmFile15 file, BomInfo bom, string config, int mode, ref int versionNumber, COMReferenceHolder holder)
        {
            if (file == null || bom == null)
            {
                return null;
            }
            if (bom.Type == (int)BomType.Computed)
            {
                if (versionNumber <= 0)
                {
                    versionNumber = file.CurrentVersion;
                }
                int flags = (mode == (int)SWRefBomRefVersion.Viewed) ? (int)EdmBomFlag.EdmBf_AsBuilt : 0;
                return holder.AddReference(file.GetComputedBOM(bom.Id, versionNumber, config ?? string.Empty, flags));
            }
            IEdmBom derivedBom = holder.AddReference(file.Vault.GetObject(EdmObjectType.EdmObject_BOM, bom.Id)) as IEdmBom;
            if (derivedBom == null)
            {
                return null;
            }
            return holder.AddReference(derivedBom.GetView(0));
        }
    }
}
