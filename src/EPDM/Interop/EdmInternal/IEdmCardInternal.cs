/*
 * Declares a vtable-bound COM interface with an int Webview property and a call that, for a
 * document ID, returns its controls as a SAFEARRAY of VARIANTs converted to object[].
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace EPDM.Interop.EdmInternal
{
    [Guid("13B7F745-05AB-4011-AD28-C452512463E7")]
    [ComImport()]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEdmCardInternal
    {
        [DispId(1)]
        int Webview { [MethodImpl(MethodImplOptions.InternalCall)] get; }

        [MethodImpl(MethodImplOptions.InternalCall)]
        void GetAllControlsWithSpecialVal([In, MarshalAs(UnmanagedType.I4)] int lDocumentID, [Out, MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] out object[] ppControlsList);
    }
}
