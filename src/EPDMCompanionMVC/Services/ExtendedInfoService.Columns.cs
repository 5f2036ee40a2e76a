using System;
using EPDM.Interop.epdm;

namespace EPDMCompanionMVC.Services
{
    public partial class ExtendedInfoService
    {
        /// <summary>
        /// True for the standard columns this site fills itself (Web2SupportedStandardColumns).
        /// </summary>
        private static bool IsStandardColumn(EdmListCol col)
        {
            return Enum.IsDefined(typeof(Web2SupportedStandardColumns), (int)col.meColType);
        }
    }
}
