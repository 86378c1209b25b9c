// Stand-in for libopenmetaverse: only the members MyInventory calls, written from its callers.
// JPEG 2000 texture decoding (OpenMetaverse.Imaging) with the OpenJPEG port of PdfPig.Filters.Jpx.OpenJpeg:
// the component count comes from the decoder, the layer count from the codestream's COD marker segment.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using OpenJpeg;

namespace OpenMetaverse.Imaging
{
    /// <summary>A decoded image: its size and 8-bit channels (internal to this stand-in).</summary>
    public class ManagedImage
    {
        internal int Width;
        internal int Height;
        internal byte[] Red;
        internal byte[] Green;
        internal byte[] Blue;
        internal byte[] Alpha;
    }

    public static class OpenJPEG
    {
        /// <summary>One quality layer of a codestream.</summary>
        public struct J2KLayerInfo
        {
        }

        /// <summary>
        /// Reads the codestream header: one J2KLayerInfo per quality layer (COD marker segment) and the
        /// number of components (from the decoder). False if the data is not JPEG 2000.
        /// </summary>
        public static bool DecodeLayerBoundaries(byte[] encoded, out J2KLayerInfo[] layerInfo, out int components)
        {
            layerInfo = new J2KLayerInfo[0];
            components = 0;
            try
            {
                CompressionInfo cinfo;
                JPXImage image = ReadHeader(encoded, out cinfo);
                if (image == null)
                    return false;
                components = image.NumberOfComponents;
                layerInfo = new J2KLayerInfo[Math.Max(0, ReadLayerCount(encoded))];
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Decodes the whole image, into 8-bit channels and a 32-bit ARGB bitmap.</summary>
        public static bool DecodeToImage(byte[] encoded, out ManagedImage managedImage, out Image image)
        {
            managedImage = null;
            image = null;
            try
            {
                CompressionInfo cinfo;
                JPXImage jpx = ReadHeader(encoded, out cinfo);
                if (jpx == null || !cinfo.Decode(jpx) || !cinfo.EndDecompress())
                    return false;

                managedImage = ToManagedImage(jpx);
                image = ToBitmap(managedImage);
                return true;
            }
            catch (Exception)
            {
                managedImage = null;
                image = null;
                return false;
            }
        }

        private static JPXImage ReadHeader(byte[] encoded, out CompressionInfo cinfo)
        {
            cinfo = null;
            if (encoded == null || encoded.Length < 12)
                return null;

            CodecFormat format;
            if (encoded[0] == 0xFF && encoded[1] == 0x4F)
                format = CodecFormat.Jpeg2K;
            else if (encoded[4] == (byte)'j' && encoded[5] == (byte)'P')
                format = CodecFormat.Jpeg2P;
            else
                return null;

            cinfo = new CompressionInfo(true, format);
            CIO cio = cinfo.OpenCIO(new MemoryStream(encoded), true);
            if (!cinfo.SetupDecoder(cio, new DecompressionParameters()))
                return null;
            JPXImage image;
            if (!cinfo.ReadHeader(out image))
                return null;
            return image;
        }

        /// <summary>The number of quality layers in the main header's COD marker segment; -1 if not found.</summary>
        private static int ReadLayerCount(byte[] data)
        {
            // find the codestream (a JP2 file carries it in a box)
            int pos = -1;
            for (int i = 0; i + 3 < data.Length; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0x4F && data[i + 2] == 0xFF && data[i + 3] == 0x51)
                {
                    pos = i + 2;
                    break;
                }
            }
            if (pos < 0)
                return -1;

            // marker segments: FFxx, 16-bit length (counting itself), then the segment; until the first tile (SOT)
            while (pos + 4 <= data.Length && data[pos] == 0xFF)
            {
                int marker = data[pos + 1];
                int length = (data[pos + 2] << 8) | data[pos + 3];
                if (marker == 0x90 || marker == 0x93)
                    break;
                if (marker == 0x52 && pos + 9 <= data.Length)
                {
                    // Lcod, Scod, then SGcod: progression order (1 byte), number of layers (2 bytes)
                    return (data[pos + 6] << 8) | data[pos + 7];
                }
                pos += 2 + length;
            }
            return -1;
        }

        private static ManagedImage ToManagedImage(JPXImage jpx)
        {
            ManagedImage m = new ManagedImage();
            m.Width = jpx.Width;
            m.Height = jpx.Height;
            OpenJpeg.Internal.ImageComp[] comps = jpx.Components;
            int n = comps.Length;
            if (n >= 3)
            {
                m.Red = Channel(comps[0], m.Width, m.Height);
                m.Green = Channel(comps[1], m.Width, m.Height);
                m.Blue = Channel(comps[2], m.Width, m.Height);
                if (n >= 4)
                    m.Alpha = Channel(comps[3], m.Width, m.Height);
            }
            else if (n >= 1)
            {
                m.Red = Channel(comps[0], m.Width, m.Height);
                m.Green = m.Red;
                m.Blue = m.Red;
                if (n == 2)
                    m.Alpha = Channel(comps[1], m.Width, m.Height);
            }
            return m;
        }

        /// <summary>A component scaled to 8 bits and to the image size.</summary>
        private static byte[] Channel(OpenJpeg.Internal.ImageComp comp, int width, int height)
        {
            byte[] result = new byte[width * height];
            int[] data = comp.Data;
            int cw = Math.Max(1, comp.Width);
            int ch = Math.Max(1, comp.Height);
            int dx = Math.Max(1, (int)comp.DX);
            int dy = Math.Max(1, (int)comp.DY);
            int prec = comp.Prec;
            int offset = comp.Signed ? 1 << (prec - 1) : 0;
            int max = (1 << prec) - 1;
            for (int y = 0; y < height; y++)
            {
                int cy = Math.Min(ch - 1, y / dy);
                for (int x = 0; x < width; x++)
                {
                    int cx = Math.Min(cw - 1, x / dx);
                    int v = data[cy * cw + cx] + offset;
                    v = Math.Max(0, Math.Min(max, v));
                    result[y * width + x] = (byte)(prec == 8 ? v : (v * 255 + max / 2) / max);
                }
            }
            return result;
        }

        private static Bitmap ToBitmap(ManagedImage m)
        {
            Bitmap bitmap = new Bitmap(m.Width, m.Height, PixelFormat.Format32bppArgb);
            BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, m.Width, m.Height), ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);
            try
            {
                byte[] row = new byte[m.Width * 4];
                for (int y = 0; y < m.Height; y++)
                {
                    for (int x = 0; x < m.Width; x++)
                    {
                        int i = y * m.Width + x;
                        row[x * 4] = m.Blue[i];
                        row[x * 4 + 1] = m.Green[i];
                        row[x * 4 + 2] = m.Red[i];
                        row[x * 4 + 3] = m.Alpha != null ? m.Alpha[i] : (byte)255;
                    }
                    Marshal.Copy(row, 0, new IntPtr(bits.Scan0.ToInt64() + (long)y * bits.Stride), row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(bits);
            }
            return bitmap;
        }
    }
}
