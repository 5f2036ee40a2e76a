/*
 * Sequential layout of three 4-byte ints, 12 bytes, in declared order; reordering fields changes
 * it.
 */
namespace EPDM.Interop.EdmInternal
{
  using System;
  using System.Runtime.InteropServices;
  
  [Guid("8765DAD6-4FC1-4ED2-98AA-93BD582EE8E1")]
  [StructLayout(LayoutKind.Sequential, Pack=4)]
  public struct IntDocIDVerThumb
  {
    public int mlDocID;
    public int mlVersion;
    public int mlThumbBitmapHandle;
  }
}
