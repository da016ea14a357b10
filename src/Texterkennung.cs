using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;

namespace Textkorrektur
{
    /// <summary>
    /// Screenshot and text recognition. Recognition uses the OCR built into Windows, so it runs on
    /// this PC and nothing goes to the net.
    /// </summary>
    internal static class Texterkennung
    {
        /// <summary>Copies the given area of the screen (in screen coordinates) into a new bitmap.</summary>
        public static Bitmap Aufnehmen(Rectangle bereich)
        {
            Bitmap bild = new Bitmap(bereich.Width, bereich.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bild))
                g.CopyFromScreen(bereich.Location, Point.Empty, bereich.Size);
            return bild;
        }

        /// <summary>
        /// Reads the text in the image, one recognised line per line. Throws KorrekturFehler when
        /// Windows offers no OCR for the user's languages.
        /// </summary>
        public static async Task<string> Lesen(Bitmap bild)
        {
            OcrEngine maschine = OcrEngine.TryCreateFromUserProfileLanguages();
            if (maschine == null)
                throw new KorrekturFehler("Windows bietet für die Sprachen dieses Kontos keine Texterkennung an. "
                    + "Ein Sprachpaket mit Texterkennung lässt sich unter Einstellungen › Zeit und Sprache hinzufügen.");

            // Pixel als BGRA-Bytes ohne Lücken, so wie SoftwareBitmap sie erwartet.
            byte[] pixel = new byte[bild.Width * bild.Height * 4];
            BitmapData daten = bild.LockBits(new Rectangle(Point.Empty, bild.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < bild.Height; y++)
                    Marshal.Copy(daten.Scan0 + y * daten.Stride, pixel, y * bild.Width * 4, bild.Width * 4);
            }
            finally
            {
                bild.UnlockBits(daten);
            }

            using (SoftwareBitmap vorlage = SoftwareBitmap.CreateCopyFromBuffer(pixel.AsBuffer(), BitmapPixelFormat.Bgra8, bild.Width, bild.Height))
            {
                OcrResult ergebnis = await maschine.RecognizeAsync(vorlage);
                string[] zeilen = new string[ergebnis.Lines.Count];
                for (int i = 0; i < zeilen.Length; i++)
                    zeilen[i] = ergebnis.Lines[i].Text;
                return string.Join(Environment.NewLine, zeilen);
            }
        }
    }
}
