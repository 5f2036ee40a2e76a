/*
 * Holds six 32-bit counters in sequential layout with 4-byte packing. Field order sets the 24-byte
 * native block that code on the other side reads.
 */
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	[Guid("DF86AE07-2042-4759-85EF-04C6576C6C98")]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct EdmIntCopyTreeFileCount
	{
		public int AsmCount;
		public int PrtCount;
		public int DrwCount;
		public int SimCount;
		public int OthCount;
		public int RefSimCount;
	}
}
