/*
 * Declares an IUnknown-based COM interface with two read-only 32-bit properties. Their getters are
 * runtime-implemented COM calls, so declaration order, Type before Flag, must match the native
 * vtable slots.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	[ComImport()]
	[Guid("73F06D23-9DBE-4732-A4F3-82CE3C0FD807")]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEdmBomCellInternal
	{
		[DispId(1)]
		int Type
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.I4)]
			get;
		}
		[DispId(2)]
		int Flag
		{
			[MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)][return: MarshalAs(UnmanagedType.I4)]
			get;
		}
	}
}
