/*
 * Runs as the application context: it builds the notification-area icon and its menu, a message
 * window that registers three global keys (check, screen text recognition, translate) and a
 * Hinweis window that serves as the anchor for deferred calls on the UI thread. Key events from
 * the message window start the Ablauf workflows or the screen text recognition, and the settings
 * dialog is opened through Hinweis.BeginInvoke. The flags tasteFrei, ocrFrei and ueFrei hold the
 * last registration result and drive the tray icon, the menu texts and the "key taken" warning.
 * Pausing and closing the settings dialog both re-register the keys from the saved settings.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Symbol im Infobereich mit Menü, Nachrichtenfenster für die Tasten und die Übergänge zwischen den beiden.
    /// </summary>
    internal sealed class Steuerung : ApplicationContext
    {
        /// <summary>
        /// These ids are passed to fenster.Anmelden, and TastenProbieren relies on their order
        /// (check, OCR, translate) to match the value pairs in its array and to report index + 1.
        /// </summary>
        private const int IdKorrektur = 1;
        private const int IdOcr = 2;
        private const int IdUebersetzen = 3;

        private readonly Einstellungen einst;
        private readonly bool ohneTaste;
        private readonly Nachrichtenfenster fenster;
        private readonly Hinweis hinweis;
        private readonly Ablauf ablauf;
        private readonly NotifyIcon symbol = new NotifyIcon();
        private readonly Icon symbolAktiv;
        private readonly Icon symbolPause;
        private readonly ToolStripMenuItem eintragTaste;
        private readonly ToolStripMenuItem eintragUebersetzen;
        private readonly ToolStripMenuItem eintragErkennen;
        private readonly ToolStripMenuItem eintragLetzte;
        private readonly ToolStripMenuItem eintragPause;
        /// <summary>
        /// Only tasteFrei comes back as TasteAnmelden's return value; ocrFrei and ueFrei are set
        /// inside it as a side effect, so all three are fresh after every call.
        /// </summary>
        private bool pausiert;
        private bool tasteFrei = true;
        private bool ocrFrei = true;
        private bool ueFrei = true;
        /// <summary>
        /// Blocks a second text recognition while one is still selecting or reading, for example
        /// when the key is pressed again during the area selection.
        /// </summary>
        private bool erkennt;

        public Steuerung(Einstellungen einst, string fensterTitel, bool autostart, bool ohneTaste)
        {
            this.einst = einst;
            this.ohneTaste = ohneTaste;

            hinweis = new Hinweis();
            // Reading Handle forces the window to be created, so IsHandleCreated is already true
            // and EinstellungenSpaeter can queue calls before the notice has ever been shown;
            // without it those calls would silently do nothing.
            GC.KeepAlive(hinweis.Handle); // ab hier darf von hinten auf die Oberfläche zugegriffen werden
            ablauf = new Ablauf(einst, new EchtesZiel(), hinweis);
            ablauf.EinstellungenOeffnen = () => EinstellungenSpaeter();
            fenster = new Nachrichtenfenster(fensterTitel);
            fenster.Taste += (s, e) => Ausfuehren(false);
            fenster.TasteUebersetzen += (s, e) => Ausfuehren(true);
            fenster.TasteErkennen += (s, e) => TextErkennen(false);
            fenster.Zeigen += (s, e) => EinstellungenSpaeter();
            fenster.Beenden += (s, e) => ExitThread();

            int feld = SystemInformation.SmallIconSize.Width;
            symbolAktiv = Symbol.Erzeugen(feld, true);
            symbolPause = Symbol.Erzeugen(feld, false);

            ContextMenuStrip menue = new ContextMenuStrip();
            menue.Renderer = new Menuefarben();
            menue.Font = Aussehen.Schrift;
            menue.ForeColor = Aussehen.TextHell;
            ToolStripMenuItem kopf = new ToolStripMenuItem("Korrektur");
            kopf.Enabled = false;
            kopf.Font = Aussehen.Fett;
            kopf.ForeColor = Aussehen.GlutHell;
            eintragTaste = new ToolStripMenuItem("");
            eintragTaste.Enabled = false;
            eintragUebersetzen = new ToolStripMenuItem("");
            eintragUebersetzen.Enabled = false;
            // The menu path passes true so that the capture waits until the closing menu is gone;
            // the key path passes false.
            eintragErkennen = new ToolStripMenuItem("", null, (s, e) => TextErkennen(true));
            eintragLetzte = new ToolStripMenuItem("Letzte Korrektur kopieren", null, (s, e) => ablauf.LetzteKopieren());
            eintragPause = new ToolStripMenuItem("Pausieren", null, (s, e) => Pausieren(!pausiert));
            menue.Items.AddRange(new ToolStripItem[]
            {
                kopf,
                eintragTaste,
                eintragUebersetzen,
                new ToolStripSeparator(),
                eintragErkennen,
                eintragLetzte,
                eintragPause,
                new ToolStripMenuItem("Einstellungen …", null, (s, e) => EinstellungenZeigen()),
                new ToolStripSeparator(),
                new ToolStripMenuItem("Beenden", null, (s, e) => ExitThread())
            });
            // Checked again each time the menu opens, so the entry is only enabled once a
            // correction exists.
            menue.Opening += (s, e) => eintragLetzte.Enabled = ablauf.LetzteKorrektur != null;
            symbol.ContextMenuStrip = menue;
            symbol.DoubleClick += (s, e) => EinstellungenZeigen();

            // Ohne --ordner einen bestehenden Autostart-Eintrag auf diese Kopie auffrischen.
            if (!einst.EigenerOrdner && Autostart.Eingetragen())
                Autostart.Setzen(true);

            // Keys must be registered before Auffrischen and before the checks below, because both
            // read tasteFrei, ocrFrei and ueFrei.
            tasteFrei = TasteAnmelden();
            Auffrischen();
            symbol.Visible = true;

            // Priority of the start message: missing settings first, then a taken key, and the
            // welcome hint only on a manual start.
            if (einst.Fehlt() != null)
                EinstellungenSpaeter();
            else if (!tasteFrei || !ocrFrei || !ueFrei)
                TasteBelegtMelden();
            else if (!autostart)
                hinweis.Zeigen(HinweisArt.Info, "Korrektur läuft",
                    "Text markieren, " + TastenName() + " drücken – der Text wird geprüft und "
                    + "verbessert eingesetzt. " + UeName() + " übersetzt ihn, " + OcrName()
                    + " liest Text aus einem Bereich des Bildschirms.");
        }

        // ---------- Tasten ----------

        private string TastenName() { return Tastatur.Name(einst.TasteVk, einst.TasteMod); }
        private string OcrName() { return Tastatur.Name(einst.TasteOcrVk, einst.TasteOcrMod); }
        private string UeName() { return Tastatur.Name(einst.TasteUeVk, einst.TasteUeMod); }

        private bool TasteAnmelden()
        {
            // Pausiert oder ohne Tasten: alles abmelden.
            if (ohneTaste || pausiert)
            {
                fenster.Abmelden();
                // The chained assignment sets both fields to true and returns true, so when
                // nothing is registered no key counts as taken.
                return ocrFrei = ueFrei = true;
            }
            ocrFrei = fenster.Anmelden(IdOcr, einst.TasteOcrVk, einst.TasteOcrMod);
            ueFrei = fenster.Anmelden(IdUebersetzen, einst.TasteUeVk, einst.TasteUeMod);
            // The check key goes last and its result becomes the return value that callers store
            // in tasteFrei.
            return fenster.Anmelden(IdKorrektur, einst.TasteVk, einst.TasteMod);
        }

        /// <summary>
        /// Probiert Tasten aus dem Einstellungsfenster aus, je Taste und Zusatztasten für Prüfen,
        /// Texterkennung und Übersetzen. Gibt 0 zurück oder die Nummer der ersten belegten Taste;
        /// dann gilt wieder die Belegung aus den Einstellungen.
        /// </summary>
        private int TastenProbieren(int[] tasten)
        {
            // tasten holds (key, modifier) pairs: elements 0 and 1 for checking, 2 and 3 for OCR,
            // 4 and 5 for translating. Example: if the OCR pair fails, i = 1, fehler = 2, and the
            // translate pair is not tried.
            if (ohneTaste || pausiert) return 0;             // dann ist gar nichts belegt
            int[] ids = { IdKorrektur, IdOcr, IdUebersetzen };
            fenster.Abmelden();
            int fehler = 0;
            for (int i = 0; i < ids.Length && fehler == 0; i++)
                if (!fenster.Anmelden(ids[i], tasten[2 * i], tasten[2 * i + 1])) fehler = i + 1;
            if (fehler != 0)
            {
                // Clears the partly registered trial keys before restoring the saved ones; on
                // success the trial keys stay registered until the dialog closes.
                fenster.Abmelden();
                tasteFrei = TasteAnmelden();                 // die gespeicherte Belegung zurück
            }
            return fehler;
        }

        private void TasteBelegtMelden()
        {
            // Only the first taken key is named, in the order check, OCR, translate.
            string name = !tasteFrei ? TastenName() : (!ocrFrei ? OcrName() + " (Texterkennung)" : UeName() + " (Übersetzen)");
            hinweis.Zeigen(HinweisArt.Warnung, name + " ist schon belegt",
                "Ein anderes Programm nutzt diese Taste. Bitte in den Einstellungen eine andere wählen.",
                null, "Einstellungen öffnen", () => EinstellungenSpaeter());
        }

        // ---------- Ablauf ----------

        /// <summary>Tastenereignis aus dem Nachrichtenfenster: den Ablauf außerhalb des Fenstervorgangs starten.</summary>
        private async void Ausfuehren(bool uebersetzen)
        {
            // As an async void method it has no caller that could observe an exception, so each
            // one is logged and shown here.
            try
            {
                if (uebersetzen) await ablauf.UebersetzenAsync();
                else await ablauf.PruefenAsync();
            }
            catch (Exception ex)
            {
                Protokoll.Fehler(einst.Ordner, "Unerwarteter Fehler: " + ex);
                hinweis.Zeigen(HinweisArt.Fehler, "Unerwarteter Fehler", ex.Message);
            }
        }

        /// <summary>
        /// Bildschirm aufnehmen, einen Bereich wählen lassen, den Text darin erkennen und in die
        /// Zwischenablage legen.
        /// </summary>
        private async void TextErkennen(bool ausMenue)
        {
            if (erkennt) return;
            erkennt = true;
            try
            {
                // Aus dem Menü liegt noch das verschwindende Menüfenster im Bild.
                if (ausMenue) await System.Threading.Tasks.Task.Delay(250);
                hinweis.Verbergen();

                // The virtual screen spans all monitors and its origin can be negative; the same
                // rectangle is handed to Bereichswahl along with the image.
                Rectangle alles = SystemInformation.VirtualScreen;
                Stopwatch uhr;
                string text;
                using (Bitmap bild = Texterkennung.Aufnehmen(alles))
                {
                    Rectangle auswahl;
                    using (Bereichswahl wahl = new Bereichswahl(bild, alles))
                    {
                        // On cancel the return still runs the finally block, which clears erkennt,
                        // and the using blocks dispose both bitmaps.
                        if (wahl.ShowDialog() != DialogResult.OK) return;
                        auswahl = wahl.Auswahl;
                    }
                    // Timing starts after the selection, so the log records only the recognition,
                    // not the time the user spent choosing.
                    uhr = Stopwatch.StartNew();
                    // Clone takes auswahl as a rectangle inside the captured bitmap.
                    using (Bitmap ausschnitt = bild.Clone(auswahl, bild.PixelFormat))
                        text = await Texterkennung.Lesen(ausschnitt);
                }
                Protokoll.Eintrag(einst.Ordner, "Texterkennung: " + text.Length + " Zeichen, " + uhr.ElapsedMilliseconds + " ms");

                // Text made only of whitespace is reported as nothing recognized and is not put on
                // the clipboard.
                if (text.Trim().Length == 0)
                    hinweis.Zeigen(HinweisArt.Info, "Kein Text erkannt", "Im gewählten Bereich hat die Texterkennung nichts gefunden.");
                else if (Zwischenablage.Dauerhaft(text))
                    hinweis.Zeigen(HinweisArt.Erfolg, "Text erkannt", Logik.Anriss(text, 160),
                        "In der Zwischenablage – mit Strg+V einfügen.", null, null);
                else
                    hinweis.Zeigen(HinweisArt.Fehler, "Zwischenablage belegt",
                        "Ein anderes Programm hält die Zwischenablage fest. Bitte gleich noch einmal.");
            }
            catch (KorrekturFehler ex)
            {
                // KorrekturFehler counts as an expected failure and only shows a warning; all
                // other exceptions are also written to the log.
                hinweis.Zeigen(HinweisArt.Warnung, "Texterkennung nicht möglich", ex.Message);
            }
            catch (Exception ex)
            {
                Protokoll.Fehler(einst.Ordner, "Unerwarteter Fehler bei der Texterkennung: " + ex);
                hinweis.Zeigen(HinweisArt.Fehler, "Unerwarteter Fehler", ex.Message);
            }
            finally
            {
                erkennt = false;
            }
        }

        /// <summary>Schaltet die Pause um und meldet die Tasten neu an.</summary>
        private void Pausieren(bool an)
        {
            pausiert = an;
            // Re-registering after the switch releases all keys when pausing and claims them again
            // when resuming, where any of them may have been taken in the meantime.
            tasteFrei = TasteAnmelden();
            Auffrischen();
            if (!tasteFrei || !ocrFrei || !ueFrei) TasteBelegtMelden();
        }

        private void Auffrischen()
        {
            string name = TastenName();
            // While paused the entry tells the user that all three keys are free for other
            // programs.
            eintragTaste.Text = pausiert ? "Pausiert – " + name + ", " + UeName() + " und " + OcrName() + " sind frei"
                                         : "Markierten Text prüfen: " + name;
            eintragUebersetzen.Text = "Markierten Text übersetzen: " + UeName();
            eintragUebersetzen.Visible = !pausiert;
            eintragErkennen.Text = "Text vom Bildschirm erkennen" + (pausiert ? " …" : ": " + OcrName());
            eintragPause.Checked = pausiert;
            // The pause icon also appears without a pause when the check key could not be
            // registered; failures of the other two keys do not change the icon.
            symbol.Icon = pausiert || !tasteFrei ? symbolPause : symbolAktiv;
            string tip = "Korrektur" + (pausiert ? " (pausiert)"
                : " – " + name + " prüft, " + UeName() + " übersetzt, " + OcrName() + " liest");
            // The tooltip is cut to at most 63 characters, because with all three key names it
            // easily runs longer.
            symbol.Text = tip.Length <= 63 ? tip : tip.Substring(0, 63);
        }

        // ---------- Oberfläche ----------

        private void EinstellungenSpaeter()
        {
            // Erst nach dem laufenden Ereignis öffnen.
            if (hinweis.IsHandleCreated)
                hinweis.BeginInvoke(new Action(EinstellungenZeigen));
        }

        /// <summary>Das gerade offene Einstellungsfenster.</summary>
        private EinstellungenFenster offen;

        /// <summary>
        /// ShowDialog runs a nested message loop, so the menu, a double-click or a key can reach
        /// this method again while the dialog is open; offen catches that case.
        /// </summary>
        private void EinstellungenZeigen()
        {
            // Schon offen: nur nach vorn holen.
            if (offen != null)
            {
                if (!Programm.OhneFokus) offen.Activate();
                return;
            }

            // Passing TastenProbieren lets the dialog register trial keys live and learn which one
            // is taken.
            using (EinstellungenFenster fenster = new EinstellungenFenster(einst, TastenProbieren))
            {
                offen = fenster;
                fenster.ShowDialog();
                offen = null;
            }

            // Whatever the dialog did, the keys are registered again from the saved settings,
            // which replaces any trial keys.
            tasteFrei = TasteAnmelden();
            Auffrischen();
            // Fehlt returns null, or a title in element 0 and a message in element 1.
            string[] fehlt = einst.Fehlt();
            if (fehlt != null)
                hinweis.Zeigen(HinweisArt.Warnung, fehlt[0], fehlt[1], null, "Einstellungen öffnen", () => EinstellungenSpaeter());
            else if (!tasteFrei || !ocrFrei || !ueFrei)
                TasteBelegtMelden();
        }

        // ---------- Beenden ----------

        protected override void ExitThreadCore()
        {
            // The running workflow is cancelled first, then the message window is closed, which
            // stops further key events, and the icon is hidden before the message loop ends.
            ablauf.Abbrechen();
            fenster.Schliessen();
            symbol.Visible = false;
            hinweis.Close();
            base.ExitThreadCore();
        }

        protected override void Dispose(bool disposing)
        {
            // The icons are owned here and created in the constructor, so they are released
            // together with the NotifyIcon and the Hinweis window.
            if (disposing)
            {
                symbol.Dispose();
                hinweis.Dispose();
                symbolAktiv.Dispose();
                symbolPause.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
