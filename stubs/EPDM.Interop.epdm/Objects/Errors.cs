// Stand-in for the vault client API: errors, thrown as COMException carrying the vault's HRESULT
// (EdmResultErrorCodes_e), as the real COM API reports them.
using System.Runtime.InteropServices;
using EPDM.Interop.EPDMResultCode;

namespace EPDM.Interop.epdm.Server
{
    internal static class Errors
    {
        public static COMException Create(EdmResultErrorCodes_e code, string message = null)
        {
            return new COMException(message ?? code.ToString(), (int)code);
        }

        public static void Throw(EdmResultErrorCodes_e code, string message = null)
        {
            throw Create(code, message);
        }
    }
}
