// Stand-in for Windows.Graphics.Imaging.SoftwareBitmap, used on Linux: keeps a copy of the pixel
// bytes for the OCR stand-in.
using System;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat
    {
        Bgra8 = 87
    }

    /// <summary>An uncompressed image: rows of 4 bytes a pixel (blue, green, red, alpha) without gaps.</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly byte[] Bytes;
        internal readonly int Breite, Hoehe;

        private SoftwareBitmap(byte[] bytes, int breite, int hoehe)
        {
            Bytes = bytes;
            Breite = breite;
            Hoehe = hoehe;
        }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            byte[] quelle = ((Puffer)source).Bytes;
            if (format != BitmapPixelFormat.Bgra8 || width <= 0 || height <= 0 || quelle.Length < width * height * 4)
                throw new ArgumentException("Puffer passt nicht zu Format und Größe.");
            byte[] kopie = new byte[width * height * 4];
            Buffer.BlockCopy(quelle, 0, kopie, 0, kopie.Length);
            return new SoftwareBitmap(kopie, width, height);
        }

        public void Dispose() { }
    }
}
