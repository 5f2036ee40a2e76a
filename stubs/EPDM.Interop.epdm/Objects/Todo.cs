// Stand-in for the vault client API: marks members whose body is still to be written.
using System.Runtime.InteropServices;

namespace EPDM.Interop.epdm.Server
{
    internal static class Todo
    {
        // E_NOTIMPL, as a COM server answers for a member it does not implement.
        public static COMException NotDone()
        {
            return new COMException("Not implemented", unchecked((int)0x80004001));
        }
    }
}
