/*
 * Draws the program icon in code: the embedded dragon image scaled to the requested size, grayed
 * when inactive, with a round badge and check mark in the bottom-right corner. Zeichnen produces
 * the bitmap and Erzeugen turns it into an Icon. Fenster caches a 32-pixel active icon, and
 * IcoSchreiben writes a multi-size ICO file from the same drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace Textkorrektur
{
    // Das Programmzeichen: der eingebettete Drache mit einer Plakette samt Haken,
    // im Ruhezustand in Grau.
    internal static class Symbol
    {
        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr griff);

        // Der geschliffene Drache.
        private static Bitmap drache;
        /// <summary>
        /// This separate flag means a missing image, which yields null, is looked up only once
        /// rather than on every draw.
        /// </summary>
        private static bool dracheGeladen;
        private static Bitmap Drache
        {
            get
            {
                if (!dracheGeladen) { drache = Aussehen.Bild("drache.png"); dracheGeladen = true; }
                return drache;
            }
        }

        private static Icon fenster;

        public static Icon Fenster
        {
            get { return fenster ?? (fenster = Erzeugen(32, true)); }
        }

        public static Icon Erzeugen(int groesse, bool aktiv)
        {
            using (Bitmap bild = Zeichnen(groesse, aktiv))
            {
                // GetHicon creates an unmanaged handle that must be released with DestroyIcon; the
                // finally releases it after cloning, whether or not cloning succeeds.
                IntPtr griff = bild.GetHicon();
                try
                {
                    using (Icon kurz = Icon.FromHandle(griff))
                        return (Icon)kurz.Clone();
                }
                finally { DestroyIcon(griff); }
            }
        }

        public static Bitmap Zeichnen(int g, bool aktiv)
        {
            Bitmap bild = new Bitmap(g, g, PixelFormat.Format32bppArgb);
            using (Graphics gr = Graphics.FromImage(bild))
            {
                gr.SmoothingMode = SmoothingMode.AntiAlias;
                gr.PixelOffsetMode = PixelOffsetMode.HighQuality;
                gr.InterpolationMode = InterpolationMode.HighQualityBicubic;
                gr.CompositingQuality = CompositingQuality.HighQuality;
                gr.Clear(Color.Transparent);
                Bitmap d = Drache;
                if (d != null)
                {
                    using (ImageAttributes attr = new ImageAttributes())
                    {
                        // TileFlipXY stops the scaled image from blending transparent pixels into
                        // its edges.
                        attr.SetWrapMode(WrapMode.TileFlipXY);
                        if (!aktiv) attr.SetColorMatrix(Grau());
                        gr.DrawImage(d, new Rectangle(0, 0, g, g), 0, 0, d.Width, d.Height,
                            GraphicsUnit.Pixel, attr);
                    }
                }
                Plakette(gr, g, aktiv);
            }
            return bild;
        }

        // Die runde Plakette unten rechts mit Farbverlauf und weißem Haken.
        private static void Plakette(Graphics gr, int g, bool aktiv)
        {
            // The badge's share of the icon shrinks as the icon grows: 16 px gives 9.92, 32 px
            // gives 17.28, 48 px gives 22.08. The badge sits flush with the bottom-right corner.
            float durchmesser = g * (g <= 20 ? 0.62f : g <= 32 ? 0.54f : 0.46f);
            RectangleF innen = new RectangleF(g - durchmesser, g - durchmesser, durchmesser, durchmesser);
            // The dark rim is at least 1 px; at 48 px it is 48/22 ≈ 2.18.
            float rand = Math.Max(1f, g / 22f);
            using (SolidBrush grund = new SolidBrush(Aussehen.Grund))
                gr.FillEllipse(grund, innen);
            RectangleF kreis = RectangleF.Inflate(innen, -rand, -rand);
            using (LinearGradientBrush ring = new LinearGradientBrush(
                RectangleF.Inflate(kreis, 1f, 1f), aktiv ? Aussehen.GlutHell : Color.FromArgb(168, 162, 178),
                aktiv ? Aussehen.GlutTief : Aussehen.Aus, 60f))
                gr.FillEllipse(ring, kreis);
            // Stroke width scales with the badge but stays at least 1.3 px. The three points are
            // fractions of the badge, so the check keeps its shape at every size.
            using (Pen haken = new Pen(Color.White, Math.Max(1.3f, kreis.Width * 0.16f)))
            {
                haken.StartCap = LineCap.Round;
                haken.EndCap = LineCap.Round;
                haken.LineJoin = LineJoin.Round;
                gr.DrawLines(haken, new[] {
                    new PointF(kreis.X + kreis.Width * .27f, kreis.Y + kreis.Height * .53f),
                    new PointF(kreis.X + kreis.Width * .44f, kreis.Y + kreis.Height * .7f),
                    new PointF(kreis.X + kreis.Width * .75f, kreis.Y + kreis.Height * .33f)});
            }
        }

        private static ColorMatrix Grau()
        {
            // Rows are input red, green, blue, alpha and offset. Each output color channel gets
            // .17R + .57G + .06B, so the image turns gray, and because the weights sum to .8 it is
            // also dimmed. Alpha passes through.
            float[][] m = {
                new[] { .17f, .17f, .17f, 0f, 0f },
                new[] { .57f, .57f, .57f, 0f, 0f },
                new[] { .06f, .06f, .06f, 0f, 0f },
                new[] { 0f, 0f, 0f, 1f, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            };
            return new ColorMatrix(m);
        }

        // Ein ICO mit mehreren Größen, PNG-Frames für die großen (Windows Vista und später).
        public static void IcoSchreiben(string pfad)
        {
            // Frames of 256 px are stored as PNG and smaller ones as DIB.
            int[] groessen = { 16, 20, 24, 32, 40, 48, 64, 256 };
            var frames = new List<byte[]>();
            foreach (int g in groessen)
                using (Bitmap bild = Zeichnen(g, true))
                    frames.Add(g >= 256 ? Png(bild) : Dib(bild));

            using (FileStream strom = File.Create(pfad))
            using (BinaryWriter w = new BinaryWriter(strom))
            {
                // Header: reserved 0, type 1, then the frame count.
                w.Write((short)0);
                w.Write((short)1);
                w.Write((short)groessen.Length);
                // Image data starts after the 6-byte header and one 16-byte entry per size, 6 +
                // 16*8 = 134 for eight sizes. Each entry's offset then advances by the previous
                // frame's length.
                int offset = 6 + 16 * groessen.Length;
                for (int i = 0; i < groessen.Length; i++)
                {
                    // Width and height are single bytes, where 0 means 256.
                    w.Write((byte)(groessen[i] >= 256 ? 0 : groessen[i]));
                    w.Write((byte)(groessen[i] >= 256 ? 0 : groessen[i]));
                    w.Write((byte)0); w.Write((byte)0);
                    w.Write((short)1); w.Write((short)32);
                    w.Write(frames[i].Length); w.Write(offset);
                    offset += frames[i].Length;
                }
                foreach (byte[] frame in frames) w.Write(frame);
            }
        }

        private static byte[] Png(Bitmap b)
        {
            using (MemoryStream speicher = new MemoryStream())
            {
                b.Save(speicher, ImageFormat.Png);
                return speicher.ToArray();
            }
        }

        private static byte[] Dib(Bitmap b)
        {
            int g = b.Width;
            // Bytes per row of the 1-bit mask, padded to 4 bytes: 16 px → 4, 40 px → 8.
            int maske = ((g + 31) / 32) * 4;
            using (MemoryStream speicher = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(speicher))
            {
                w.Write((uint)40);
                w.Write(g);
                // Height is doubled because an icon DIB counts the color image and the mask
                // together.
                w.Write(g * 2);
                w.Write((short)1);
                w.Write((short)32);
                w.Write((uint)0);
                w.Write((uint)(g * g * 4 + maske * g));
                w.Write(0); w.Write(0); w.Write((uint)0); w.Write((uint)0);
                // Rows are written bottom-up in BGRA order, as a DIB stores them.
                for (int y = g - 1; y >= 0; y--)
                    for (int x = 0; x < g; x++)
                    {
                        Color farbe = b.GetPixel(x, y);
                        w.Write(farbe.B); w.Write(farbe.G); w.Write(farbe.R); w.Write(farbe.A);
                    }
                // The mask is all zeros, so transparency comes from the alpha channel alone.
                w.Write(new byte[maske * g]);
                w.Flush();
                return speicher.ToArray();
            }
        }
    }
}
