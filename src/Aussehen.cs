/*
 * Holds the interface's palette, fonts and embedded resources. Colors are fixed RGB values or
 * blends that Ueber computes during type initialization. Each font property loads on first use.
 * The first font request loads the embedded font files once into a shared collection, and Laden
 * falls back to system fonts when a family is missing. Ressource reads a manifest resource into a
 * byte array, and both the font loading and Bild build on it.
 */
using System;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Textkorrektur
{
    internal static class Aussehen
    {
        public static readonly Color Grund = Color.FromArgb(12, 9, 8);
        public static readonly Color Flaeche = Color.FromArgb(20, 15, 14);
        public static readonly Color Karte = Color.FromArgb(26, 20, 20);

        public static readonly Color Glut = Color.FromArgb(255, 74, 43);
        public static readonly Color GlutHell = Color.FromArgb(255, 139, 69);
        public static readonly Color GlutTief = Color.FromArgb(180, 33, 12);

        /// <summary>
        /// Static initializers run in textual order, so these blends must stay below Flaeche,
        /// Karte, Glut, Warnung and Erfolg. Placed above them, they would blend from a default
        /// Color whose channels are all 0.
        /// </summary>
        public static readonly Color Feld = Ueber(Flaeche, Color.White, 0.04);
        public static readonly Color FeldFokus = Ueber(Flaeche, Glut, 0.06);
        public static readonly Color Linie = Ueber(Flaeche, Color.White, 0.075);
        public static readonly Color LinieStark = Ueber(Flaeche, Color.White, 0.16);

        public static readonly Color Text = Color.FromArgb(203, 197, 211);
        public static readonly Color TextHell = Color.FromArgb(245, 242, 248);
        public static readonly Color Grau = Color.FromArgb(141, 133, 153);

        public static readonly Color VerweisAktiv = Color.FromArgb(255, 176, 122);

        public static readonly Color Erfolg = Color.FromArgb(70, 214, 127);
        public static readonly Color Warnung = Color.FromArgb(240, 180, 41);
        public static readonly Color Fehler = Color.FromArgb(255, 128, 128);
        public static readonly Color Aus = Color.FromArgb(107, 101, 119);
        public static readonly Color HinweisFlaeche = Ueber(Karte, Warnung, 0.12);
        public static readonly Color WegText = Color.FromArgb(255, 154, 138);
        public static readonly Color WegGrund = Ueber(Karte, Glut, 0.2);
        public static readonly Color NeuText = Color.FromArgb(143, 240, 179);
        public static readonly Color NeuGrund = Ueber(Karte, Erfolg, 0.18);

        /// <summary>
        /// Blends farbe over grund channel by channel at opacity deckkraft, rounds the result and
        /// returns it opaque. For Feld: R = 20 + (255-20)*0.04 = 29.4 → 29, G = 15 + 240*0.04 =
        /// 24.6 → 25, B = 14 + 241*0.04 = 23.64 → 24. With deckkraft between 0 and 1 every channel
        /// stays within 0–255, the range FromArgb accepts.
        /// </summary>
        public static Color Ueber(Color grund, Color farbe, double deckkraft)
        {
            return Color.FromArgb(
                (int)Math.Round(grund.R + (farbe.R - grund.R) * deckkraft),
                (int)Math.Round(grund.G + (farbe.G - grund.G) * deckkraft),
                (int)Math.Round(grund.B + (farbe.B - grund.B) * deckkraft));
        }

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr daten, uint laenge,
            IntPtr reserviert, out uint anzahl);

        private static PrivateFontCollection sammlung;
        /// <summary>
        /// Font caches stay null until their property is first read, and each font is then built
        /// once and shared.
        /// </summary>
        private static Font schrift, klein, fett, titel, knopf, ueberzeile;

        public static Font Schrift { get { return schrift ?? (schrift = Laden("Rubik", 9f, FontStyle.Regular)); } }
        public static Font Klein { get { return klein ?? (klein = Laden("Rubik", 8.25f, FontStyle.Regular)); } }
        public static Font Fett { get { return fett ?? (fett = Laden("Chakra Petch", 10.5f, FontStyle.Bold)); } }
        public static Font Titel { get { return titel ?? (titel = Laden("Chakra Petch", 17f, FontStyle.Bold)); } }
        public static Font Knopf { get { return knopf ?? (knopf = Laden("Chakra Petch SemiBold", 9f, FontStyle.Regular)); } }
        public static Font Ueberzeile { get { return ueberzeile ?? (ueberzeile = Laden("Chakra Petch SemiBold", 8.25f, FontStyle.Regular)); } }

        private static Font Laden(string familie, float punkte, FontStyle stil)
        {
            // Only the first font request loads the embedded files; later calls reuse the
            // collection.
            if (sammlung == null) sammlung = SchriftenLaden();
            // A family matches only by exact name and only if it offers the requested style.
            foreach (FontFamily f in sammlung.Families)
                if (f.Name == familie && f.IsStyleAvailable(stil))
                    return new Font(f, punkte, stil);
            // Without a match a system font comes back in regular style: Segoe UI for Rubik, Segoe
            // UI Semibold for every other family.
            return new Font(familie == "Rubik" ? "Segoe UI" : "Segoe UI Semibold", punkte);
        }

        // Die eingebetteten Schriften nimmt Windows unmittelbar aus dem Speicher,
        // ohne Installation, Rechte oder Schreibzugriff auf die Festplatte.
        private static PrivateFontCollection SchriftenLaden()
        {
            PrivateFontCollection sammlung = new PrivateFontCollection();
            foreach (string datei in new[] { "chakra-600.ttf", "chakra-700.ttf", "rubik-400.ttf" })
            {
                byte[] daten = Ressource(datei);
                if (daten == null) continue;
                // Each file is copied into unmanaged memory and registered with GDI. It joins the
                // collection only when GDI reports at least one font added, so a missing resource
                // or failed registration leaves that face out and Laden falls back.
                IntPtr speicher = Marshal.AllocCoTaskMem(daten.Length);
                Marshal.Copy(daten, 0, speicher, daten.Length);
                uint anzahl;
                if (AddFontMemResourceEx(speicher, (uint)daten.Length, IntPtr.Zero, out anzahl) != IntPtr.Zero && anzahl != 0)
                    sammlung.AddMemoryFont(speicher, daten.Length);
            }
            return sammlung;
        }

        // Eingebettete Ressourcen holen: Schriften und Bilder reisen mit im Programm.
        public static byte[] Ressource(string name)
        {
            using (Stream strom = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            {
                // A name with no matching resource yields null, which callers check for.
                if (strom == null) return null;
                using (MemoryStream speicher = new MemoryStream())
                {
                    strom.CopyTo(speicher);
                    return speicher.ToArray();
                }
            }
        }

        public static Bitmap Bild(string name)
        {
            byte[] daten = Ressource(name);
            if (daten == null) return null;
            // GDI+ needs the source stream for as long as a bitmap loaded from it lives, so a copy
            // is returned and the stream can be disposed here.
            using (MemoryStream strom = new MemoryStream(daten))
            using (Bitmap fremd = new Bitmap(strom))
                return new Bitmap(fremd);
        }
    }
}
