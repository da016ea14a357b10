using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Einstiegspunkt: prüft, ob schon eine Kopie für denselben Ordner läuft, richtet den Fehlerschutz
    /// ein und startet die Ablaufsteuerung. Pro Ordner mit Einstellungen läuft nur eine Kopie –
    /// liefe das Programm zweimal, läge die Taste doppelt.
    /// </summary>
    internal static class Programm
    {
        /// <summary>
        /// Caption for the message boxes shown by this class.
        /// </summary>
        public const string Titel = "Korrektur";

        /// <summary>Mit --ohne-fokus holen die Fenster beim Erscheinen nicht den Fokus.</summary>
        public static bool OhneFokus;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool SetProcessDPIAware();

        /// <summary>Findet das Nachrichtenfenster der schon laufenden Kopie über seinen Titel.</summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindow(string klasse, string titel);

        /// <summary>
        /// These three calls let a second start wake the copy that is already running.
        /// </summary>
        [DllImport("user32.dll")] private static extern bool PostMessage(IntPtr fenster, int nachricht, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint prozess);
        [DllImport("user32.dll")] private static extern bool AllowSetForegroundWindow(uint prozess);

        /// <summary>Setzt den Fokus, außer das Programm läuft mit --ohne-fokus.</summary>
        public static void Fokus(Control c)
        {
            if (!OhneFokus) c.Focus();
        }

        [STAThread]
        private static int Main(string[] args)
        {
            // Nur das Symbol als Datei schreiben – der Mutex unten würde sonst eine schon
            // arbeitende Kopie des eigenen Ordners abweisen.
            string symbol = Argument(args, "--symbol");
            // Returns before the mutex is created, so writing the icon also works while a copy for
            // the same folder is running.
            if (symbol != null) { Symbol.IcoSchreiben(Path.GetFullPath(symbol)); return 0; }

            // Muss vor dem ersten Fenster stehen, sonst skaliert Windows alles nachträglich
            // und die Darstellung wird unscharf.
            try { SetProcessDPIAware(); } catch (EntryPointNotFoundException) { }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Ohne --ordner gilt der Standardordner der Einstellungen.
            string ordner = Argument(args, "--ordner");
            // Remembers whether --ordner was given. The settings get this flag from the command
            // line, not from the loaded file.
            bool eigenerOrdner = ordner != null;
            ordner = eigenerOrdner ? Path.GetFullPath(ordner) : Einstellungen.StandardOrdner();
            OhneFokus = Schalter(args, "--ohne-fokus");
            // The same short value names both the mutex and the window, so a second start finds
            // the running copy's window by its title.
            string kurz = Kurzwert(ordner);

            string fensterTitel = "Korrektur-" + kurz;

            // The Local\ prefix limits the mutex to the current session. With initiallyOwned true,
            // "neu" is false whenever another copy already created it.
            using (Mutex lauf = new Mutex(true, @"Local\Korrektur-" + kurz, out bool neu))
            {
                if (!neu)
                {
                    // Der zweite Start weckt die laufende Kopie und beendet sich.
                    IntPtr kopieFenster = FindWindow(null, fensterTitel);
                    if (kopieFenster != IntPtr.Zero)
                    {
                        // The new process may set the foreground window right after its own start.
                        // Passing that right on lets the running copy bring its settings to the
                        // front.
                        GetWindowThreadProcessId(kopieFenster, out uint kopiePid);
                        AllowSetForegroundWindow(kopiePid);
                        PostMessage(kopieFenster, Nachrichtenfenster.WmZeigen, IntPtr.Zero, IntPtr.Zero);
                    }
                    // If the window does not exist yet, the second start still exits without
                    // waking anything.
                    return 0;
                }

                // Vor dem ersten Fenster meldet sich erst das Absturz-Melden an, sonst bleibt
                // von einem Fehler dort bloß das stille Verschwinden übrig.
                Application.ThreadException += (s, e) => Absturz(ordner, e.Exception, true);
                // Passes false because the process ends after an unhandled exception, so no
                // message box is offered.
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Absturz(ordner, e.ExceptionObject as Exception, false);

                Einstellungen einst = Einstellungen.Laden(ordner);
                einst.EigenerOrdner = eigenerOrdner;

                using (Steuerung steuerung = new Steuerung(einst, fensterTitel, Schalter(args, "--autostart"),
                                                           Schalter(args, "--ohne-taste")))
                {
                    Application.Run(steuerung);
                }
                // Keeps the mutex reachable for the whole message loop, so the folder stays
                // claimed until the program exits.
                GC.KeepAlive(lauf);
            }
            return 0;
        }

        /// <summary>Wert neben einem Schalter wie --ordner.</summary>
        private static string Argument(string[] args, string name)
        {
            // Stops one before the end, so a name given as the last argument without a value
            // yields null.
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        /// <summary>Gibt es den Schalter?</summary>
        private static bool Schalter(string[] args, string name)
        {
            // The match is case-insensitive and the switch may stand anywhere in the argument
            // list.
            return Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Kurzwert aus dem Ordnerpfad – fuer Mutex und Fenstertitel gleichermassen.</summary>
        private static string Kurzwert(string text)
        {
            using (SHA1 sha = SHA1.Create())
            {
                // Lowercasing first maps paths that differ only in case to the same mutex and
                // window.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
                // Keeps the first 6 of the 20 hash bytes, for example 0A-1B-2C-3D-4E-5F becomes
                // "0A1B2C3D4E5F" (12 characters).
                return BitConverter.ToString(hash, 0, 6).Replace("-", "");
            }
        }

        /// <summary>
        /// Fängt einen Fehler ab, den das Programm selbst nicht abgefangen hat: schreibt ihn ins
        /// Protokoll und meldet ihn, wenn das Programm weiterlaufen kann.
        /// </summary>
        private static void Absturz(string ordner, Exception ex, bool weiter)
        {
            // ex is null when the unhandled object is not an Exception.
            string kurz = ex == null ? "unbekannter Fehler" : (ex.GetType().Name + ": " + ex.Message);
            Protokoll.Fehler(ordner, "Unerwarteter Fehler: " + kurz + (ex == null ? "" : Environment.NewLine + ex.StackTrace));
            if (weiter)
                MessageBox.Show("Unerwarteter Fehler: " + kurz + Environment.NewLine + Environment.NewLine +
                                "Das Programm läuft weiter. Einzelheiten stehen in " + Path.Combine(ordner, "protokoll.txt") + ".",
                                Titel, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>Skalierung der Oberfläche mit der Bildschirmauflösung.</summary>
    internal static class Dpi
    {
        private static float faktor;

        public static float Faktor
        {
            get
            {
                // Zero means not yet measured, so the screen DPI is read once on first use.
                if (faktor <= 0)
                {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                        faktor = g.DpiX / 96f;
                    // Falls back to 1 if the reading is unusable.
                    if (faktor <= 0) faktor = 1f;
                }
                return faktor;
            }
        }

        /// <summary>Wert eines Pixelmasses im aktuellen Skalierungsfaktor.</summary>
        public static int X(int pixel) { return (int)Math.Round(pixel * Faktor); }
    }
}
