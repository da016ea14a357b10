/*
 * Runs one text check or translation on the foreground window. The selection is copied through the
 * clipboard and its core part is sent to the AI service. The result is diffed against the
 * selection and then either pasted back with a simulated paste or shown in a preview window.
 * StartenAsync and UebernehmenAsync share the laeuft flag, so a preview's apply cannot overlap a
 * running pass. The user's clipboard is saved before copying and put back after both copying and
 * pasting. The clipboard counter from Zwischenablage.Nummer tells whether the target window
 * actually answered the copy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Textkorrektur
{
    /// <summary>
    /// Der Ablauf von der Tastenkombination bis zum Ergebnis.
    /// </summary>
    internal sealed class Ablauf
    {
        private readonly Einstellungen einst;
        private readonly IZiel ziel;
        private readonly Hinweis hinweis;
        /// <summary>
        /// True while a pass or an apply is running; set and cleared only in StartenAsync and
        /// UebernehmenAsync.
        /// </summary>
        private bool laeuft;
        /// <summary>
        /// Non-null only while the service request is in flight, so Abbrechen does nothing before
        /// or after that request.
        /// </summary>
        private CancellationTokenSource abbruch;

        public Action EinstellungenOeffnen;
        public string LetzteKorrektur { get; private set; }
        public List<Aenderung> LetzteAenderungen { get; private set; }
        public VorschauFenster OffeneVorschau { get; private set; }

        /// <summary>
        /// Timeouts in milliseconds: KopieWarten for the clipboard to change after copying,
        /// AbrufWarten for the first paste fetch, and UngezaehltWarten when fetches cannot be
        /// counted.
        /// </summary>
        public int KopieWarten = 1500;
        public int AbrufWarten = 2500;
        public int UngezaehltWarten = 1500;

        public Ablauf(Einstellungen einst, IZiel ziel, Hinweis hinweis)
        {
            this.einst = einst;
            this.ziel = ziel;
            this.hinweis = hinweis;
        }

        public bool Laeuft { get { return laeuft; } }

        public void Abbrechen()
        {
            if (abbruch != null) abbruch.Cancel();
        }

        public Task<Ausgang> PruefenAsync() { return StartenAsync(false); }
        public Task<Ausgang> UebersetzenAsync() { return StartenAsync(true); }

        private async Task<Ausgang> StartenAsync(bool uebersetzen)
        {
            // A second trigger while a pass runs does not start a new one; it cancels the running
            // request and reports Laeuft.
            if (laeuft)
            {
                Abbrechen();
                return Ausgang.Laeuft;
            }
            laeuft = true;
            try { return await Pruefen(uebersetzen); }
            finally { laeuft = false; }
        }

        private async Task<Ausgang> Pruefen(bool uebersetzen)
        {
            IntPtr fenster = ziel.Vorne();
            // A missing foreground window, or one of the program's own, ends the pass silently
            // with no hint.
            if (fenster == IntPtr.Zero || ziel.Eigenes(fenster)) return Ausgang.KeinZiel;
            if (ziel.Konsole(fenster))
            {
                hinweis.Zeigen(HinweisArt.Info, "Nicht in Konsolenfenstern", "Strg+C würde dort das laufende Programm abbrechen.");
                return Ausgang.Konsole;
            }

            // Fehlt returns a title and text pair for the warning when the settings are
            // incomplete, otherwise null.
            string[] fehlt = einst.Fehlt();
            if (fehlt != null)
            {
                hinweis.Zeigen(HinweisArt.Warnung, fehlt[0], fehlt[1], null, "Einstellungen öffnen", EinstellungenOeffnen);
                return Ausgang.KeinSchluessel;
            }
            KiAnbieter ki = einst.Ki;
            string schluessel = einst.SchluesselLesen();

            // Any earlier preview is closed first, so at most one preview is open at a time.
            VorschauSchliessen();
            ziel.AltMaskieren();
            if (!await ziel.TastenFrei(2000))
            {
                // noch gedrückt = Kopieren/Einsetzen käme mit falscher Tastenkombination
                hinweis.Zeigen(HinweisArt.Warnung, "Bitte die Tasten loslassen", "Strg, Alt, Umschalt oder Win waren noch gedrückt.");
                return Ausgang.TastenGehalten;
            }
            // Snapshot and counter are taken before the copy, so a later change of the counter
            // proves the window answered Ctrl+C.
            Sicherung sicherung = Zwischenablage.Sichern();
            uint vorher = Zwischenablage.Nummer();

            string markiert = null;
            try
            {
                if (ziel.Kopieren() && await AufKopieWarten(vorher)) markiert = Zwischenablage.TextLesen();
            }
            catch (ExternalException ex)
            {
                Protokoll.Fehler(einst.Ordner, "Zwischenablage nicht lesbar: " + ex.Message);
            }
            finally
            {
                // Runs in finally, so the user's clipboard is restored even when the copy times
                // out or reading throws.
                if (!Zwischenablage.Zuruecklegen(sicherung)) Protokoll.Fehler(einst.Ordner, "Zwischenablage nach dem Kopieren nicht zurückgelegt.");
            }

            // The counter after restoring lets Einsetzen tell whether anything touched the
            // clipboard since; if nothing did, the same snapshot can be reused.
            uint nachKopierung = Zwischenablage.Nummer();

            // Whitespace-only selections count as no text, and the hint differs for an elevated
            // window, which cannot receive the copy.
            if (markiert == null || markiert.Trim().Length == 0)
            {
                hinweis.Zeigen(HinweisArt.Info, "Kein Text markiert",
                    ziel.Erhoeht(fenster)
                        ? "Das Fenster läuft als Administrator – dorthin darf das Programm kein Strg+C schicken."
                        : "Erst Text markieren, dann " + Tastatur.Name(uebersetzen ? einst.TasteUeVk : einst.TasteVk, uebersetzen ? einst.TasteUeMod : einst.TasteMod) + " drücken.");
                return Ausgang.KeinText;
            }
            if (markiert.Length > Logik.MaxZeichen)
            {
                hinweis.Zeigen(HinweisArt.Info, "Zu viel Text markiert",
                    "Höchstens " + Logik.MaxZeichen.ToString("N0") + " Zeichen auf einmal, markiert sind " + markiert.Length.ToString("N0") + ".");
                return Ausgang.ZuLang;
            }

            // Only teile.Kern goes to the service; Zusammensetzen later joins the answer back with
            // the remaining parts.
            Teile teile = Logik.Zerlegen(markiert);
            // Created just before the busy hint, whose cancel action calls Abbrechen and therefore
            // needs this source to exist.
            abbruch = new CancellationTokenSource();
            hinweis.Arbeit(uebersetzen ? "Übersetze …" : "Prüfe …", Logik.Anriss(teile.Kern, 90), Abbrechen);
            Korrektur korrektur;
            // Translation builds its rules from the target language, while a check uses the
            // configured rules text.
            string regeln = uebersetzen ? Logik.UebersetzenRegeln(einst.Zielsprache) : einst.Regeln;
            string vorgang = uebersetzen ? "Übersetzung" : "Prüfung";
            try
            {
                korrektur = await Dienst.Pruefen(ki, einst.Adresse(), schluessel, einst.Modell, regeln, teile.Kern, abbruch.Token);
            }
            catch (OperationCanceledException)
            {
                hinweis.Zeigen(HinweisArt.Info, "Abgebrochen");
                return Ausgang.Abgebrochen;
            }
            catch (KorrekturFehler ex)
            {
                Protokoll.Fehler(einst.Ordner, vorgang + " fehlgeschlagen (" + ki.Kennung + "/" + einst.Modell + "): " + ex.Message);
                hinweis.Zeigen(HinweisArt.Fehler, vorgang + " fehlgeschlagen", ex.Message);
                return Ausgang.Fehler;
            }
            finally { if (abbruch != null) { abbruch.Dispose(); abbruch = null; } }

            string neu = Logik.Zusammensetzen(teile, korrektur.Kern);
            // The diff runs against the full selection, not the core, because neu already contains
            // the reattached parts.
            List<Stueck> stuecke = Logik.Unterschiede(markiert, neu);
            List<Aenderung> aenderungen = Logik.Aenderungen(stuecke);
            LetzteKorrektur = neu;
            LetzteAenderungen = aenderungen;
            Protokoll.Eintrag(einst.Ordner, string.Format("{7}: {0} Zeichen, {1} Änderung(en), {2} ms, {3}/{4} Token, {5}/{6}",
                teile.Kern.Length, aenderungen.Count, korrektur.Millisekunden, korrektur.EingabeTokens, korrektur.AusgabeTokens,
                ki.Kennung, einst.Modell, vorgang));

            // With no changes nothing is pasted and the clipboard is left as restored.
            if (aenderungen.Count == 0)
            {
                hinweis.Zeigen(HinweisArt.Erfolg, uebersetzen ? "Nichts zu übersetzen" : "Nichts zu ändern",
                    uebersetzen ? "Der Text ist schon in der Zielsprache." : null);
                return Ausgang.KeineFehler;
            }

            string grund = null;
            // Stimmten die Rahmen nicht, ist nicht klar, welcher Anteil zur Antwort gehört – dann wird angehalten.
            if (!korrektur.MitRahmen) grund = "Die Antwort hatte nicht die erwartete Form. Bitte vor dem Übernehmen prüfen.";
            else if (!uebersetzen && Logik.StarkVeraendert(teile.Kern, korrektur.Kern)) grund = "Das Ergebnis weicht stark vom markierten Text ab. Bitte vor dem Übernehmen prüfen.";

            // Focus may have moved during the request; in that case the preview is opened without
            // activating it.
            bool vorne = ziel.Vorne() == fenster;
            if (grund == null && !vorne) grund = "Inzwischen ist ein anderes Fenster vorn. „Übernehmen“ holt das ursprüngliche zurück und ersetzt dort die Markierung.";

            // A direct paste happens only when no reason for review was found and the preview
            // setting is off.
            if (grund == null && !einst.Vorschau)
            {
                bool ok = await Einsetzen(neu, sicherung, nachKopierung);
                // A failed translation paste falls back to the preview with its copy button; a
                // failed check only warns.
                if (!ok && uebersetzen)
                {
                    hinweis.Verbergen();
                    VorschauZeigen(fenster, stuecke, aenderungen, neu, "Das Fenster hat die Übersetzung nicht angenommen – vielleicht ist der Text dort nur lesbar. „Kopieren“ legt sie in die Zwischenablage.", true, true);
                    return Ausgang.Vorschau;
                }
                Melden(ok, aenderungen, uebersetzen, neu);
                return ok ? Ausgang.Uebernommen : Ausgang.Unbestaetigt;
            }

            hinweis.Verbergen();
            VorschauZeigen(fenster, stuecke, aenderungen, neu, grund, vorne, uebersetzen);
            return Ausgang.Vorschau;
        }

        /// <summary>Wartet, bis das Fenster die Zwischenablage wirklich erneuert hat.</summary>
        private async Task<bool> AufKopieWarten(uint vorher)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (Zwischenablage.Nummer() == vorher)
            {
                if (sw.ElapsedMilliseconds > KopieWarten) return false;
                await Task.Delay(10);
            }
            await Task.Delay(40);
            return true;
        }

        /// <summary>Legt die Korrektur oder Übersetzung an die Markierung und wartet darauf, dass sie eingefügt wurde.</summary>
        private async Task<bool> Einsetzen(string neu, Sicherung sicherung, uint zurueck)
        {
            // The saved snapshot is reused only if the counter still equals the value after the
            // copy-restore; otherwise the clipboard changed and is saved afresh. UebernehmenAsync
            // passes null, which always takes a fresh snapshot.
            Sicherung gesichert = sicherung != null && Zwischenablage.Nummer() == zurueck ? sicherung : Zwischenablage.Sichern();
            try
            {
                // Tracks how often the pasted text is fetched; AufAbrufWarten reads its Abrufe and
                // Vorab counts.
                EinfuegeDaten daten = new EinfuegeDaten(neu);
                bool ok = false;
                try
                {
                    Zwischenablage.Anbieten(daten);
                    await Task.Delay(30);
                    // An early false still runs the outer finally, so the clipboard is restored.
                    if (!await ziel.TastenFrei(1500)) return false; // die eigenen Strg und Alt dürfen nicht in das Strg+V fließen
                    // Armed only after the keys are free, just before the paste keystroke is sent.
                    daten.Scharfschalten();
                    // Success needs both the paste keystroke to be sent and at least one fetch of
                    // the text.
                    if (ziel.Einfuegen()) ok = await AufAbrufWarten(daten);
                }
                catch (ExternalException ex)
                {
                    Protokoll.Fehler(einst.Ordner, "Zwischenablage zum Einsetzen nicht verfügbar: " + ex.Message);
                }
                return ok;
            }
            finally
            {
                // Restoring only after the fetch wait keeps the window from reading the old
                // content mid-paste.
                if (!Zwischenablage.Zuruecklegen(gesichert)) Protokoll.Fehler(einst.Ordner, "Zwischenablage nach dem Einsetzen nicht zurückgelegt.");
            }
        }

        /// <summary>
        /// Wartet bis zum ersten Abruf des Textes; danach noch so lange, wie weitere Abrufe kommen.
        /// </summary>
        private async Task<bool> AufAbrufWarten(EinfuegeDaten daten)
        {
            Stopwatch sw = Stopwatch.StartNew();

            // Reads before arming make the count unreliable; the method then waits up to
            // UngezaehltWarten for a fetch but returns true either way.
            if (daten.Vorab > 0)
            {
                Protokoll.Eintrag(einst.Ordner, "Einsetzen ohne Zählung: Text wurde vorab von einem anderen Programm gelesen.");
                while (daten.Abrufe == 0 && sw.ElapsedMilliseconds < UngezaehltWarten) await Task.Delay(15);
                return true;
            }

            // No fetch within AbrufWarten means the window ignored the paste, and false is
            // returned.
            while (daten.Abrufe == 0)
            {
                if (sw.ElapsedMilliseconds > AbrufWarten) return false;
                await Task.Delay(15);
            }

            // After the first fetch it waits until 150 ms pass with no new fetch, capped at
            // AbrufWarten + 1000 ms overall. Example: first fetch at 300 ms and another at 400 ms
            // ends the wait at about 550 ms.
            int ergebnis = daten.Abrufe;
            Stopwatch seit = Stopwatch.StartNew();
            while (seit.ElapsedMilliseconds < 150 && sw.ElapsedMilliseconds < AbrufWarten + 1000)
            {
                await Task.Delay(15);
                if (daten.Abrufe != ergebnis) { ergebnis = daten.Abrufe; seit.Restart(); }
            }
            return true;
        }

        /// <summary>
        /// On success a check lists up to six changes and a translation shows a short excerpt; on
        /// failure the warning offers to copy the result.
        /// </summary>
        private void Melden(bool ok, List<Aenderung> aenderungen, bool uebersetzen, string neu)
        {
            string sache = uebersetzen ? "Übersetzung" : "Korrektur";
            if (ok)
            {
                if (uebersetzen)
                    hinweis.Zeigen(HinweisArt.Erfolg, "Übersetzung eingesetzt", Logik.Anriss(neu, 160), "Rückgängig: Strg+Z");
                else
                    hinweis.Zeigen(HinweisArt.Erfolg, Anzahl(aenderungen.Count) + " eingesetzt", Liste(aenderungen, 6), "Rückgängig: Strg+Z");
            }
            else
            {
                hinweis.Zeigen(HinweisArt.Warnung, "Einsetzen nicht bestätigt", "Das Fenster hat Strg+V nicht angenommen. Falls der Text unverändert ist: " + sache + " kopieren und selbst einfügen.",
                    null, sache + " kopieren", LetzteKopieren);
            }
        }

        /// <summary>Legt die letzte Korrektur in die Zwischenablage.</summary>
        public void LetzteKopieren()
        {
            // Nothing has been produced before the first finished pass, so there is nothing to
            // copy.
            if (LetzteKorrektur == null) return;
            // A false result from Dauerhaft is reported as another program holding the clipboard.
            if (Zwischenablage.Dauerhaft(LetzteKorrektur))
                hinweis.Zeigen(HinweisArt.Info, "Korrektur kopiert", "Mit Strg+V einfügen.");
            else
                hinweis.Zeigen(HinweisArt.Fehler, "Zwischenablage belegt", "Ein anderes Programm hält die Zwischenablage fest. Bitte gleich noch einmal.");
        }

        /// <summary>
        /// Example: 1 gives "1 Korrektur", 3 gives "3 Korrekturen".
        /// </summary>
        internal static string Anzahl(int n) { return n == 1 ? "1 Korrektur" : n + " Korrekturen"; }

        /// <summary>
        /// Example: eight changes with max 6 give six lines followed by "… und 2 weitere".
        /// </summary>
        internal static string Liste(List<Aenderung> aenderungen, int max)
        {
            StringBuilder b = new StringBuilder();
            for (int i = 0; i < aenderungen.Count && i < max; i++)
            {
                if (b.Length > 0) b.Append('\n');
                b.Append(Kurz(aenderungen[i].Alt)).Append("  →  ").Append(Kurz(aenderungen[i].Neu));
            }
            if (aenderungen.Count > max) b.Append("\n… und ").Append(aenderungen.Count - max).Append(" weitere");
            return b.ToString();
        }

        private static string Kurz(string t)
        {
            string r = Logik.Anriss(t, 36);
            // An empty side of a change, as with a pure insertion or deletion, is shown as
            // "(nichts)".
            return r.Length == 0 ? "(nichts)" : r;
        }

        private void VorschauZeigen(IntPtr fenster, List<Stueck> stuecke, List<Aenderung> aenderungen, string neu, string grund, bool aktivieren, bool uebersetzen)
        {
            // For a translation the preview shows the whole result as one unchanged piece instead
            // of the diff.
            List<Stueck> zeigen = uebersetzen ? new List<Stueck> { new Stueck(StueckArt.Gleich, neu) } : stuecke;
            VorschauFenster v = new VorschauFenster(zeigen, aenderungen.Count, grund, aktivieren, uebersetzen);
            // The handler is an async lambda nobody awaits, so its exceptions are caught and
            // logged here.
            v.Uebernommen += async (s, e) =>
            {
                try { await UebernehmenAsync(fenster, neu, aenderungen, uebersetzen); }
                catch (Exception ex) { Protokoll.Fehler(einst.Ordner, "Unerwarteter Fehler beim Übernehmen: " + ex); hinweis.Zeigen(HinweisArt.Fehler, "Unerwarteter Fehler", ex.Message); }
            };
            v.Kopiert += (s, e) =>
            {
                if (Zwischenablage.Dauerhaft(neu))
                    hinweis.Zeigen(HinweisArt.Info, (uebersetzen ? "Übersetzung" : "Korrektur") + " kopiert", "Mit Strg+V einfügen.");
            };
            // Clears the property only if it still points to this window, so closing an old
            // preview cannot clear a newer one.
            v.FormClosed += (s, e) => { if (ReferenceEquals(OffeneVorschau, v)) OffeneVorschau = null; };
            OffeneVorschau = v;
            v.Positionieren(fenster);
            v.Show();
        }

        private void VorschauSchliessen()
        {
            if (OffeneVorschau != null) OffeneVorschau.Close();
        }

        /// <summary>Setzt an der Vorschau fort – an der noch markierten Stelle, für den Fall, dass inzwischen ein anderes Fenster vorn ist.</summary>
        public async Task<Ausgang> UebernehmenAsync(IntPtr fenster, string neu, List<Aenderung> aenderungen, bool uebersetzen = false)
        {
            // Unlike StartenAsync, a busy state here just returns Laeuft without cancelling
            // anything.
            if (laeuft) return Ausgang.Laeuft;
            laeuft = true;
            try
            {
                string sache = uebersetzen ? "Übersetzung" : "Korrektur";
                // When the window no longer exists the result is left on the clipboard for a
                // manual paste.
                if (!ziel.Gibt(fenster))
                {
                    Zwischenablage.Dauerhaft(neu);
                    hinweis.Zeigen(HinweisArt.Info, "Fenster nicht mehr da", "Die " + sache + " liegt in der Zwischenablage – mit Strg+V einfügen.");
                    return Ausgang.Unbestaetigt;
                }
                // Polls every 20 ms for up to one second until the window is in front.
                ziel.Holen(fenster);
                Stopwatch sw = Stopwatch.StartNew();
                while (ziel.Vorne() != fenster && sw.ElapsedMilliseconds < 1000) await Task.Delay(20);
                if (ziel.Vorne() != fenster)
                {
                    Zwischenablage.Dauerhaft(neu);
                    hinweis.Zeigen(HinweisArt.Warnung, "Fenster ließ sich nicht nach vorn holen", "Die " + sache + " liegt in der Zwischenablage – mit Strg+V einfügen.");
                    return Ausgang.Unbestaetigt;
                }
                await Task.Delay(120); // einen Moment für die Markierung, wenn das Fenster gerade erst wieder da ist
                // Passing null makes Einsetzen take a fresh snapshot, since the clipboard may have
                // changed while the preview was open.
                bool ok = await Einsetzen(neu, null, 0);
                Melden(ok, aenderungen, uebersetzen, neu);
                return ok ? Ausgang.Uebernommen : Ausgang.Unbestaetigt;
            }
            finally { laeuft = false; }
        }
    }
}
