using System;
using System.IO;
using System.Text;

namespace Textkorrektur
{
    /// <summary>Eine eigene Datei, jede Zeile mit Uhrzeit. Groß wird die Datei nicht: bei mehr
    /// als 512 KB wandert sie weg, genau eine Generation zurück bleibt.</summary>
    public static class Protokoll
    {
        static readonly object Sperre = new object();
        const long MaxGroesse = 512 * 1024;

        public static void Eintrag(string ordner, string text)
        {
            Schreiben(ordner, text);
        }

        public static void Fehler(string ordner, string text)
        {
            Schreiben(ordner, "FEHLER " + text);
        }

        static void Schreiben(string ordner, string text)
        {
            if (string.IsNullOrEmpty(ordner)) return;                // kein Ordner: nichts schreiben
            try
            {
                // The lock keeps rotation and append together, so two threads in this process
                // cannot both move the file.
                lock (Sperre)
                {
                    Directory.CreateDirectory(ordner);
                    var ziel = Path.Combine(ordner, "protokoll.txt");
                    var info = new FileInfo(ziel);
                    // The size check runs before appending, so the file can exceed 512 KB by one
                    // line.
                    if (info.Exists && info.Length > MaxGroesse)
                    {
                        var alt = Path.Combine(ordner, "protokoll.alt.txt");
                        // File.Move throws if the destination exists, so the older generation is
                        // deleted first.
                        if (File.Exists(alt)) File.Delete(alt);
                        File.Move(ziel, alt);
                    }
                    File.AppendAllText(ziel, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine, new UTF8Encoding(false));
                }
            }
            catch (IOException) { }                                  // nicht schreibbar: dann ohne Protokoll
            catch (UnauthorizedAccessException) { }
        }
    }
}
