/*
 * Saves and restores the whole clipboard, offers text for pasting and reads text from it. Sichern
 * copies every stored format into a Sicherung, except the skipped and derived ones, and turns
 * memory streams into byte arrays so the snapshot outlives later clipboard changes. Zuruecklegen
 * rebuilds a DataObject from that snapshot. EinfuegeDaten counts how often its text is read before
 * and after Scharfschalten. Objects from Zuruecklegen and EinfuegeDaten carry the NichtAufnehmen
 * flags, but Dauerhaft's do not. Opening the clipboard can fail with ExternalException, so most
 * calls retry with short sleeps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Textkorrektur {
    /// <summary>
    /// This holds format name and value pairs in the order GetFormats returned them. When Anzahl is
    /// 0, Zuruecklegen clears the clipboard.
    /// </summary>
    public sealed class Sicherung {
        public int Anzahl { get { return Formate.Count; } }
        internal readonly List<KeyValuePair<string, object>> Formate = new List<KeyValuePair<string, object>>();
    }

    /// <summary>
    /// This keeps the bytes rather than a stream, so each restore opens a fresh stream and one
    /// Sicherung can be restored more than once.
    /// </summary>
    internal sealed class Rohdaten {
        public readonly byte[] Bytes;
        public Rohdaten(byte[] bytes) { Bytes = bytes; }
    }

    public sealed class EinfuegeDaten : DataObject {
        /// <summary>
        /// abrufe counts text reads after Scharfschalten and vorab counts those before it. Both are
        /// changed with Interlocked and read with VolatileRead.
        /// </summary>
        private int abrufe;
        private int vorab;
        private volatile bool scharf;
        public void Scharfschalten() { scharf = true; }

        public EinfuegeDaten(string text) {
            SetData(DataFormats.UnicodeText, false, text);
            SetData(DataFormats.Text, false, text);
            Zwischenablage.NichtAufnehmen(this);
        }
        public int Abrufe { get { return Thread.VolatileRead(ref abrufe); } }
        public int Vorab { get { return Thread.VolatileRead(ref vorab); } }

        /// <summary>
        /// Only the four text formats are counted, once per call, so a reader that asks for both
        /// UnicodeText and Text adds two.
        /// </summary>
        public override object GetData(string format, bool autoConvert) {
            if (format == DataFormats.UnicodeText || format == DataFormats.Text
                || format == DataFormats.OemText || format == DataFormats.StringFormat) {
                if (scharf) Interlocked.Increment(ref abrufe);
                else Interlocked.Increment(ref vorab);
            }
            return base.GetData(format, autoConvert);
        }
    }

    public static class Zwischenablage {
        /// <summary>
        /// Die Zählung, die Windows mit jeder Änderung der Zwischenablage mitgibt.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();

        /// <summary>
        /// Comparing this number before and after an action shows whether the clipboard changed in
        /// between.
        /// </summary>
        public static uint Nummer() {
            return GetClipboardSequenceNumber();
        }

        private readonly static HashSet<string> Auslassen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) {
            // vom Betriebssystem abgeleitet
            "EnhancedMetafile", "MetaFilePict", "Palette",
            // OLE
            "Object Descriptor", "Link Source Descriptor", "Embed Source", "Link Source", "Embedded Object", "Ole Private Data", "DataObject", "Native", "OwnerLink", "ObjectLink",
            // virtuelle Dateien
            "FileContents", "FileGroupDescriptor", "FileGroupDescriptorW",
            // die eigenen Schalter, die beim Zurücklegen neu gesetzt werden
            "ExcludeClipboardContentFromMonitorProcessing", "CanIncludeInClipboardHistory", "CanUploadToCloudClipboard",
            "Clipboard Viewer Ignore",
        };

        /// <summary>
        /// Die Zwischenablage, wie sie jetzt liegt, samt allem, was sie sonst noch anbietet.
        /// Die Art der Daten ist unwichtig: ein Bild wird so zurückgelegt, wie es war,
        /// nicht in Text umgedeutet.
        /// </summary>
        public static Sicherung Sichern() {
            Sicherung s = new Sicherung();
            IDataObject d = null;
            // The loop makes at most five attempts with 30 ms between failures. If none succeeds,
            // an empty Sicherung comes back.
            for (int t = 0; t < 5 && d == null; t++) {
                try { d = Clipboard.GetDataObject(); }
                catch (ExternalException) { Thread.Sleep(30); }
            }
            if (d == null) return s;
            string[] formate;
            // Passing false lists only the formats actually stored, not those Windows could
            // convert to.
            try { formate = d.GetFormats(false) ?? new string[0]; }
            catch (ExternalException) { return s; }
            HashSet<string> vorhandene = new HashSet<string>(formate, StringComparer.OrdinalIgnoreCase);
            bool unicode = vorhandene.Contains(DataFormats.UnicodeText);
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            bool gemalt = vorhandene.Contains(DataFormats.Dib) || vorhandene.Contains("Format17");
            foreach (string name in formate) {
                if (Auslassen.Contains(name)) continue;
                // Text und OemText bildet Windows aus Unicode wieder; andere Systeme brauchen sie gesichert
                if (unicode && windows && (name == DataFormats.Text || name == DataFormats.OemText)) continue;
                // Bitmap bildet Windows aus dem DIB wieder
                if (gemalt && name == DataFormats.Bitmap) continue;
                object v;
                try { v = d.GetData(name, false); }
                catch (Exception) { continue; }
                if (v == null) continue;
                // Streams other than MemoryStream are dropped. Other values such as strings are
                // kept as returned.
                MemoryStream ms = v as MemoryStream;
                if (ms != null) v = new Rohdaten(ms.ToArray());
                else if (v is Stream) continue;
                s.Formate.Add(new KeyValuePair<string, object>(name, v));
            }
            return s;
        }

        /// <summary>
        /// Zurücklegen. false, wenn die Zwischenablage auch nach vier Versuchen nicht frei war.
        /// Ohne gesicherte Formate wird sie geleert.
        /// </summary>
        public static bool Zuruecklegen(Sicherung s) {
            if (s == null) return true;
            // The loop makes four attempts, 50 ms apart, and the fourth failure returns false.
            for (int t = 0; t < 4; t++) {
                try {
                    if (s.Formate.Count == 0) { Clipboard.Clear(); return true; }
                    DataObject d = new DataObject();
                    foreach (KeyValuePair<string, object> kv in s.Formate) {
                        Rohdaten r = kv.Value as Rohdaten;
                        d.SetData(kv.Key, false, r != null ? new MemoryStream(r.Bytes, false) : kv.Value);
                    }
                    NichtAufnehmen(d);
                    // Passing true keeps the data after this process exits. SetDataObject itself
                    // also retries up to 10 times, 50 ms apart.
                    Clipboard.SetDataObject(d, true, 10, 50);
                    return true;
                } catch (ExternalException) {
                    if (t >= 3) return false;
                    Thread.Sleep(50);
                }
            }
            return false;
        }

        /// <summary>
        /// UnicodeText is preferred over Text, and an empty string comes back when neither exists.
        /// The 11th consecutive failure is rethrown.
        /// </summary>
        public static string TextLesen() {
            for (int t = 0; ; t++) {
                try {
                    if (Clipboard.ContainsText(TextDataFormat.UnicodeText)) return Clipboard.GetText(TextDataFormat.UnicodeText) ?? "";
                    if (Clipboard.ContainsText(TextDataFormat.Text)) return Clipboard.GetText(TextDataFormat.Text) ?? "";
                    return "";
                } catch (ExternalException) {
                    if (t >= 10) throw;
                    Thread.Sleep(30);
                }
            }
        }

        /// <summary>
        /// Passing false places the object itself, so its counters only move when readers call its
        /// GetData.
        /// </summary>
        public static void Anbieten(EinfuegeDaten d) {
            Clipboard.SetDataObject(d, false, 10, 50);
        }

        /// <summary>
        /// This places plain text that persists after exit, without the NichtAufnehmen flags. It
        /// returns false when SetDataObject fails even after its own retries.
        /// </summary>
        public static bool Dauerhaft(string text) {
            try {
                DataObject d = new DataObject();
                d.SetData(DataFormats.UnicodeText, false, text);
                d.SetData(DataFormats.Text, false, text);
                Clipboard.SetDataObject(d, true, 10, 50);
                return true;
            } catch (ExternalException) {
                return false;
            }
        }

        /// <summary>
        /// Die eigenen Zwischenablage-Schalter im Datenobjekt: nicht überwachen,
        /// nicht in den Verlauf, nicht in die Cloud.
        /// </summary>
        internal static void NichtAufnehmen(DataObject d) {
            // Each flag's data is four zero bytes in a read-only stream.
            d.SetData("ExcludeClipboardContentFromMonitorProcessing", false, new MemoryStream(new byte[4], false));
            d.SetData("CanIncludeInClipboardHistory", false, new MemoryStream(BitConverter.GetBytes(0), false));
            d.SetData("CanUploadToCloudClipboard", false, new MemoryStream(BitConverter.GetBytes(0), false));
        }
    }
}
