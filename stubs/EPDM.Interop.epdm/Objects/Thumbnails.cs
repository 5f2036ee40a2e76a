// Stand-in for the vault client API: the thumbnail client, a renderer that makes a bitmap per file
// version (the picture itself for image files, else a blank one).
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using EPDM.Interop.epdm.Server;

namespace EPDM.Interop.EdmInternal
{
    public class EdmFVClientInt
    {
        public EdmFVClientInt()
        {
        }

        // Fills mlThumbBitmapHandle of each entry with a GDI bitmap handle; an entry whose file or
        // version the vault lacks keeps 0.
        public void GetThumbnailsInParallel(IEdmVault5 poVault, ref IntDocIDVerThumb[] ppoThumbs)
        {
            EdmVault5Class vault = (EdmVault5Class)poVault;
            for (int i = 0; i < ppoThumbs.Length; i++)
            {
                IntDocIDVerThumb thumb = ppoThumbs[i];
                byte[] content = vault.Read(d =>
                {
                    FileData file = d.FileById(thumb.mlDocID);
                    return file == null ? null : d.ReadContent(file, thumb.mlVersion);
                });
                if (content != null)
                {
                    using (Bitmap bitmap = PreviewRenderer.Render(content))
                    {
                        ppoThumbs[i].mlThumbBitmapHandle = PreviewRenderer.ToHandle(bitmap);
                    }
                }
            }
        }
    }

    /// <summary>
    /// The picture of a file's bytes: the image itself when they are one, else a blank one.
    /// </summary>
    internal static class PreviewRenderer
    {
        private const int BlankSize = 128;

        public static Bitmap Render(byte[] content)
        {
            try
            {
                using (MemoryStream stream = new MemoryStream(content))
                using (Image image = Image.FromStream(stream))
                {
                    return new Bitmap(image);
                }
            }
            catch (ArgumentException)
            {
                Bitmap blank = new Bitmap(BlankSize, BlankSize);
                using (Graphics g = Graphics.FromImage(blank))
                {
                    g.Clear(Color.White);
                }
                return blank;
            }
        }

        // A bitmap handle in the 32 bits IntDocIDVerThumb keeps. Under Mono a handle is the
        // address of libgdiplus's bitmap record, above 4 GB in a 64-bit process: the record is
        // copied to memory below 4 GB (the handle's copy is never freed, like the handles the
        // product never deletes), so Image.FromHbitmap(new IntPtr(handle)) reads it.
        public static int ToHandle(Bitmap bitmap)
        {
            IntPtr handle = bitmap.GetHbitmap();
            long value = handle.ToInt64();
            if (value == (int)value)
            {
                return (int)value;
            }
            int size = (int)malloc_usable_size(handle).ToUInt64();
            IntPtr low = mmap(IntPtr.Zero, (UIntPtr)(ulong)size, ProtRead | ProtWrite, MapPrivate | MapAnonymous | Map32Bit, -1, IntPtr.Zero);
            if (low == new IntPtr(-1))
            {
                throw new OutOfMemoryException("No memory below 4 GB for a bitmap handle.");
            }
            byte[] record = new byte[size];
            Marshal.Copy(handle, record, 0, size);
            Marshal.Copy(record, 0, low, size);
            return (int)low.ToInt64();
        }

        private const int ProtRead = 1, ProtWrite = 2, MapPrivate = 2, MapAnonymous = 0x20, Map32Bit = 0x40;

        [DllImport("libc")]
        private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

        [DllImport("libc")]
        private static extern UIntPtr malloc_usable_size(IntPtr ptr);
    }
}
