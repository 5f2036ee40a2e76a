/*
 * Declares a vtable-bound COM interface with four read-only properties of a web card control:
 * position, frame ID and flat index as ints and a label as a BSTR, each getter taking one slot in
 * declaration order.
 */
namespace EPDM.Interop.EdmInternal
{
  using System;
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;

  [ComImport()]
  [Guid("C4FBD7D3-03F5-4E6C-842F-4C6D1F418A2E")]
  [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IEdmWebCardControlInternal
  {
    [DispId(1)]
    int Position { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(2)]
    int FrameID { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(3)]
    int FlatIndex { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(4)]
    string Label { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    }
}
