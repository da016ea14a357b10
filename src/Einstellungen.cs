using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace Textkorrektur
{
    /// <summary>Die einmal gewählten Einstellungen, im eigenen Ordner (APPDATA\Korrektur).</summary>
    public class Einstellungen
    {
        // Der KI-Anbieter. Wird er gewechselt, bleibt der Zugang des bisherigen in Gemerkt -> Wechseln.
        public string Anbieter { get; set; }

        // Der Schlüssel liegt nie als Klartext in der Datei: DPAPI, an dieses Konto gebunden.
        public string SchluesselGeschuetzt { get; set; }

        public string Modell { get; set; }
        public Einstellungen()
        {
            // JavaScriptSerializer builds through this constructor, so values missing from the
            // file keep these defaults.
            Modell = Dienst.StandardModell;
            // Die drei Tasten, jede auf einer eigenen Taste.
            TasteVk = Tastatur.F7;
            TasteOcrVk = Tastatur.F8;
            TasteUeVk = Tastatur.F9;   // Umschalt+F9 übersetzt
            TasteUeMod = Tastatur.Umschalt;
        }

        /// <summary>Die drei Tasten, je als Tastencode und Zusatztasten.</summary>
        public int TasteVk { get; set; }
        public int TasteMod { get; set; }
        public int TasteOcrVk { get; set; }
        public int TasteOcrMod { get; set; }
        public int TasteUeVk { get; set; }
        public int TasteUeMod { get; set; }

        /// <summary>Die Zielsprache der Übersetzung.</summary>
        public string Zielsprache { get; set; }

        /// <summary>Das Ergebnis in einem eigenen Fenster zeigen, bevor es in den Text kommt.</summary>
        public bool Vorschau { get; set; }

        /// <summary>Eigene Regeln für die Korrektur.</summary>
        public string Regeln { get; set; }

        public string ApiAdresse { get; set; }

        /// <summary>Zugang je Anbieter (Schlüssel geschützt, Modell, Adresse) von Anbietern
        /// außer dem je gewählten: so bleibt beim Wechsel zurück, was dort schon eingetragen war.</summary>
        public Dictionary<string, Zugang> Gemerkt { get; set; }

        /// <summary>
        /// ScriptIgnore keeps these out of the JSON. Ordner comes from the argument to Laden, not
        /// from the file.
        /// </summary>
        [ScriptIgnore]
        public KiAnbieter Ki { get { return KiAnbieter.Finden(Anbieter); } }

        [ScriptIgnore]
        public string Ordner { get; set; }

        [ScriptIgnore]
        public bool EigenerOrdner { get; set; }

        public Zugang ZugangVon(string kennung)
        {
            var z = new Zugang();
            // The active provider's access lives in the fields, never in Gemerkt. The result is a
            // new object either way.
            if (kennung == Ki.Kennung)
            {
                z.SchluesselGeschuetzt = SchluesselGeschuetzt; z.Modell = Modell; z.ApiAdresse = ApiAdresse;
                return z;
            }
            Zugang s;
            if (Gemerkt != null && Gemerkt.TryGetValue(kennung, out s) && s != null)
            { z.SchluesselGeschuetzt = s.SchluesselGeschuetzt; z.Modell = s.Modell; z.ApiAdresse = s.ApiAdresse; }
            // The standard model applies only to providers other than the active one, which
            // returns above.
            if (string.IsNullOrWhiteSpace(z.Modell)) z.Modell = KiAnbieter.Finden(kennung).StandardModell;
            return z;
        }
        public void ZugangSetzen(string kennung, Zugang z)
        {
            if (kennung == Ki.Kennung)
            {
                SchluesselGeschuetzt = z.SchluesselGeschuetzt; Modell = z.Modell; ApiAdresse = z.ApiAdresse;
                return;
            }
            if (Gemerkt == null) Gemerkt = new Dictionary<string, Zugang>();
            // Stores z itself, so later changes to that object show up here.
            Gemerkt[kennung] = z;
        }

        /// <summary>Den Anbieter wechseln; der Zugang des bisherigen kommt nach Gemerkt,
        /// der des neuen in die Felder.</summary>
        public void Wechseln(string kennung)
        {
            var neu = KiAnbieter.Finden(kennung);
            // Switching to the current provider changes nothing.
            if (neu.Kennung == Ki.Kennung) return;
            // Both accesses must be read before Anbieter changes, because ZugangVon compares
            // against Ki, which follows Anbieter.
            var alt = ZugangVon(Ki.Kennung);
            var zugang = ZugangVon(neu.Kennung);
            if (Gemerkt == null) Gemerkt = new Dictionary<string, Zugang>();
            Gemerkt[Ki.Kennung] = alt;
            // Keeps the rule that the active provider never has an entry in Gemerkt.
            Gemerkt.Remove(neu.Kennung);
            Anbieter = neu.Kennung;
            // Must run after Anbieter is set, so the access goes into the fields and not into
            // Gemerkt.
            ZugangSetzen(neu.Kennung, zugang);
        }

        public static string StandardOrdner()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Korrektur");
        }

        public static Einstellungen Laden(string ordner)
        {
            Einstellungen e = null;
            var datei = Path.Combine(ordner, "einstellungen.json");
            if (File.Exists(datei))
            {
                try { e = new JavaScriptSerializer().Deserialize<Einstellungen>(File.ReadAllText(datei, Encoding.UTF8)); }
                catch (ArgumentException ex) { Protokoll.Fehler(ordner, "Einstellungen unlesbar, starte mit Vorgaben: " + ex.Message); }
                catch (InvalidOperationException ex) { Protokoll.Fehler(ordner, "Einstellungen unlesbar, starte mit Vorgaben: " + ex.Message); }
                catch (IOException ex) { Protokoll.Fehler(ordner, "Einstellungen unlesbar, starte mit Vorgaben: " + ex.Message); }
            }
            // A missing file, or one that fails with these three exception types, starts from
            // defaults. Other exceptions propagate.
            if (e == null) e = new Einstellungen();

            // The stored name is replaced by the Kennung that Finden resolves, so later
            // comparisons with Ki.Kennung match.
            e.Anbieter = e.Ki.Kennung;
            if (string.IsNullOrWhiteSpace(e.Modell)) e.Modell = e.Ki.StandardModell;
            e.Modell = e.Modell.Trim();
            // Order matters: the main key is fixed first, OCR is then checked against it, and
            // translation against both. Otherwise a reset could land on a key that is still
            // changing.
            if (Tastatur.Pruefen(e.TasteVk, e.TasteMod) != null) { e.TasteVk = Tastatur.F7; e.TasteMod = 0; }
            if (Tastatur.Pruefen(e.TasteOcrVk, e.TasteOcrMod) != null
                || (e.TasteOcrVk == e.TasteVk && e.TasteOcrMod == e.TasteMod))
            { e.TasteOcrVk = FreieTaste(Tastatur.F8, e.TasteVk, e.TasteMod); e.TasteOcrMod = 0; }
            if (Tastatur.Pruefen(e.TasteUeVk, e.TasteUeMod) != null
                || (e.TasteUeVk == e.TasteVk && e.TasteUeMod == e.TasteMod)
                || (e.TasteUeVk == e.TasteOcrVk && e.TasteUeMod == e.TasteOcrMod))
            {
                // Shift+F9 is restored only if neither other hotkey holds exactly F9 with
                // Umschalt. Otherwise translation gets a free F-key without modifier.
                var vorgabe = (Tastatur.F9 != e.TasteVk || Tastatur.Umschalt != e.TasteMod) && (Tastatur.F9 != e.TasteOcrVk || Tastatur.Umschalt != e.TasteOcrMod);
                e.TasteUeVk = vorgabe ? Tastatur.F9 : FreieTaste(Tastatur.F9, e.TasteVk, e.TasteMod, e.TasteOcrVk, e.TasteOcrMod);
                e.TasteUeMod = vorgabe ? Tastatur.Umschalt : 0;
            }
            e.Ordner = ordner;
            return e;
        }

        /// <summary>Von ab aufwärts die erste Taste von F2 bis F12, die ohne Zusatztaste noch frei ist.</summary>
        public static int FreieTaste(int ab, params int[] belegt)
        {
            for (int i = 0; i < 11; i++)
            {
                // Walks F2 to F12 (0x71 to 0x7B) from ab and wraps round: ab = 0x77 (F8) tries
                // 0x77 up to 0x7B, then i = 5 gives 0x71 + (11 % 11) = 0x71 (F2).
                int v = 0x71 + ((ab - 0x71 + i) % 11);
                bool frei = true;
                // belegt is read as (key, modifier) pairs, and a trailing odd value is ignored.
                // Only a pair with modifier 0 blocks a key, because the caller assigns the result
                // with modifier 0.
                for (int k = 0; k + 1 < belegt.Length; k += 2)
                    if (belegt[k] == v && belegt[k + 1] == 0) frei = false;
                if (frei) return v;
            }
            // If every key is taken, ab is returned even though it is taken.
            return ab;        // alle belegt: dann bleibt sie
        }

        /// <summary>Ordner und Datei anlegen, als Text (UTF-8 ohne BOM) schreiben; der Schlüssel ist schon geschützt.</summary>
        public void Speichern()
        {
            Directory.CreateDirectory(Ordner);
            var text = new JavaScriptSerializer().Serialize(this);
            var ziel = Path.Combine(Ordner, "einstellungen.json");
            // Writing to a side file first means an existing einstellungen.json is never left
            // half-written. File.Replace needs the target to exist, so the first save moves
            // instead.
            var neu = ziel + ".neu";
            File.WriteAllText(neu, text, new UTF8Encoding(false));
            if (File.Exists(ziel))
            {
                File.Replace(neu, ziel, null);
                return;
            }
            File.Move(neu, ziel);
        }
        public bool HatSchluessel() { return SchluesselLesen().Length > 0; }

        /// <summary>Der Schlüssel im Klartext; leer, wenn keiner da ist oder er sich nicht entschlüsseln lässt.</summary>
        public string SchluesselLesen() { return Entschluesseln(SchluesselGeschuetzt); }

        public void SchluesselSetzen(string schluessel)
        {
            SchluesselGeschuetzt = Schuetzen(schluessel);
        }

        /// <summary>
        /// DPAPI entropy. Changing it makes every stored key fail to decrypt, and Entschluesseln
        /// then returns "".
        /// </summary>
        static readonly byte[] Zusatz = Encoding.UTF8.GetBytes("Korrektur/1");

        /// <summary>DPAPI, für dieses Konto und nur dieses: eine kopierte Datei hilft anderswo nicht.</summary>
        public static string Schuetzen(string schluessel)
        {
            byte[] geschuetzt = ProtectedData.Protect(Encoding.UTF8.GetBytes(schluessel), Zusatz, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(geschuetzt);
        }

        public static string Entschluesseln(string geschuetzt)
        {
            // Null or empty returns "" without calling DPAPI.
            if (string.IsNullOrEmpty(geschuetzt)) return "";
            try
            {
                var klar = ProtectedData.Unprotect(Convert.FromBase64String(geschuetzt), Zusatz, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(klar);
            }
            catch (CryptographicException) { return ""; }     // andere Anmeldung: neu eintragen
            catch (FormatException) { return ""; }
        }

        /// <summary>Die Adresse im Feld, oder der Standard.</summary>
        public string Adresse()
        {
            var a = (ApiAdresse ?? "").Trim();
            // An empty or disallowed entry falls back to the provider's address.
            return AdresseErlaubt(a) ? a : Ki.Adresse;
        }

        /// <summary>Nur https oder ein Dienst auf diesem Rechner (127.0.0.1 oder localhost, mit Port):
        /// der Schlüssel geht nicht unverschlüsselt übers Netz.</summary>
        public static bool AdresseErlaubt(string adresse)
        {
            adresse = (adresse ?? "").Trim();
            return (adresse.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && adresse.Length > 8)
                || adresse.StartsWith("http://127.0.0.1:", StringComparison.OrdinalIgnoreCase)
                || adresse.StartsWith("http://localhost:", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>null, wenn nichts fehlt; sonst Überschrift und Hinweis.</summary>
        public string[] Fehlt()
        {
            var ki = Ki;
            if (ki.SchluesselNoetig && !HatSchluessel())
                return new[] { "Kein API-Schlüssel hinterlegt", "Ohne Schlüssel von " + ki.Firma + " lässt sich nichts prüfen." };
            if (Adresse().Length == 0)
                return new[] { "Keine Adresse eingetragen", "Bitte in den Einstellungen die Adresse des KI-Dienstes eintragen." };
            if (string.IsNullOrWhiteSpace(Modell))
                return new[] { "Kein Modell gewählt", "Bitte in den Einstellungen ein Modell wählen („Modelle laden“)." };
            return null;
        }
    }
}
