/*
 * Groups a document ID, a project ID and a version as three 32-bit integers in sequential layout
 * with 4-byte packing.
 */
using System.Runtime.InteropServices;

#pragma warning disable 1591

namespace EPDM.Interop.EdmInternal
{
	[Guid("831733BD-434C-4BBF-A4D2-8243D89DB37A")]
	[StructLayout(LayoutKind.Sequential, Pack = 4)]
	public struct EdmIntSelItem
	{
		public int mlDocID;
		public int mlProjID;
		public int mlVersion;
	}
}
