// Stand-in for the vault client API: the thumbnail client, a renderer that makes a bitmap per file
// version.
using System;
using EPDM.Interop.epdm;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.EdmInternal
{
    public class EdmFVClientInt
    {
        public EdmFVClientInt()
        {
        }

        // Fills mlThumbBitmapHandle of each entry with a GDI bitmap handle.
        public void GetThumbnailsInParallel(IEdmVault5 poVault, ref IntDocIDVerThumb[] ppoThumbs)
        {
            throw Todo.NotDone();
        }
    }
}
