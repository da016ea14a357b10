// Stand-in for Windows.Media.Ocr, used on Linux: hands the image to Debian's tesseract
// (tesseract-ocr with German and English) and returns the lines it reads.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        private readonly string programm;

        private OcrEngine(string programm)
        {
            this.programm = programm;
        }

        /// <summary>Null, wenn kein tesseract im PATH liegt.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            foreach (string ordner in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                if (ordner.Length == 0) continue;
                string pfad = Path.Combine(ordner, "tesseract");
                if (File.Exists(pfad)) return new OcrEngine(pfad);
            }
            return null;
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Vorgang<OcrResult>(Task.Run(() => Erkennen(bitmap)));
        }

        private OcrResult Erkennen(SoftwareBitmap bild)
        {
            // tesseract liest das Bild als PPM (P6) von stdin und schreibt den Text nach stdout.
            byte[] kopf = Encoding.ASCII.GetBytes("P6\n" + bild.Breite + " " + bild.Hoehe + "\n255\n");
            byte[] ppm = new byte[kopf.Length + bild.Breite * bild.Hoehe * 3];
            Buffer.BlockCopy(kopf, 0, ppm, 0, kopf.Length);
            for (int i = 0, j = kopf.Length; i < bild.Breite * bild.Hoehe * 4; i += 4, j += 3)
            {
                ppm[j] = bild.Bytes[i + 2];
                ppm[j + 1] = bild.Bytes[i + 1];
                ppm[j + 2] = bild.Bytes[i];
            }

            // The engine always reads German and English. The Windows engine created by
            // TryCreateFromUserProfileLanguages uses a language from the user profile instead.
            ProcessStartInfo start = new ProcessStartInfo(programm, "stdin stdout -l deu+eng")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            using (Process prozess = Process.Start(start))
            {
                Task<string> meldungen = prozess.StandardError.ReadToEndAsync();
                Task<string> ausgabe = prozess.StandardOutput.ReadToEndAsync();
                using (Stream eingabe = prozess.StandardInput.BaseStream)
                    eingabe.Write(ppm, 0, ppm.Length);
                prozess.WaitForExit();
                if (prozess.ExitCode != 0)
                    throw new InvalidOperationException("tesseract: " + meldungen.Result.Trim());

                // Leere Zeilen trennen bei tesseract nur Absätze; ein Seitenvorschub schließt ab.
                List<OcrLine> zeilen = new List<OcrLine>();
                foreach (string zeile in ausgabe.Result.Split('\n'))
                {
                    string text = zeile.Trim('\r', '\f', ' ');
                    if (text.Length > 0) zeilen.Add(new OcrLine(text));
                }
                return new OcrResult(zeilen);
            }
        }
    }

    /// <summary>
    /// The result offers only Lines. The Windows class also has Text and TextAngle, and its lines
    /// carry Words.
    /// </summary>
    public sealed class OcrResult
    {
        internal OcrResult(IReadOnlyList<OcrLine> zeilen) { Lines = zeilen; }
        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(string text) { Text = text; }
        public string Text { get; }
    }
}
