using System;
using EPDM.Interop.epdm;
using EPDMCompanionMVC.Models;
using EPDMCompanionMVC.Utilities;

namespace EPDMCompanionMVC.Services.BOM
{
    /// <summary>
    /// Which version of the referenced files a BOM shows; the value is BomFilter.Mode.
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
        /// versionNumber returns the file version the view shows.
        /// </summary>
        private static object GetBomView(IEdmFile15 file, BomInfo bom, string config, int mode, ref int versionNumber, COMReferenceHolder holder)
        {
            throw new NotImplementedException();
        }
    }
}
