/*
 * Runs Ablauf end to end against a LokalerDienst and a fake foreign window, whose copy and paste
 * go through the real X clipboard with xsel. Each test instance gets a fresh settings folder
 * holding a key and the service address. Dispose stops the service and deletes that folder.
 * Starten runs a check or a translation through Oberflaeche.Ausfuehren and returns the outcome
 * together with the Ablauf, so tests can inspect the changes and the preview window. The tests
 * need xsel and an X display, and one of them also needs xdotool.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Textkorrektur.Tests
{
    /// <summary>
    /// xUnit runs tests of one collection one after another, so tests in this collection never use
    /// the shared clipboard at the same time.
    /// </summary>
    [Collection("Oberflaeche")]
    public class AblaufTests : IDisposable
    {
        /// <summary>
        /// Ein fremdes Fenster mit markiertem Text: Strg+C legt ihn wie ein anderes Programm in die
        /// Zwischenablage (xsel), Strg+V liest sie wie ein anderes Programm aus.
        /// </summary>
        private sealed class Fremdfenster : IZiel
        {
            /// <summary>
            /// If Markiert is null, Kopieren writes nothing, so the clipboard keeps whatever the
            /// test put there before.
            /// </summary>
            public string Markiert;
            public bool Konsolenfenster;
            public bool NimmtAn = true;
            /// <summary>
            /// Set only when Einfuegen accepts the paste. The clipboard is read on a worker task,
            /// and tests await it to get the pasted text.
            /// </summary>
            public Task<string> Eingefuegt;

            /// <summary>
            /// These members return fixed answers, so only Markiert, Konsolenfenster and NimmtAn
            /// vary between tests.
            /// </summary>
            public IntPtr Vorne() { return new IntPtr(4711); }
            public bool Eigenes(IntPtr fenster) { return false; }
            public bool Konsole(IntPtr fenster) { return Konsolenfenster; }
            public bool Gibt(IntPtr fenster) { return true; }
            public bool Erhoeht(IntPtr fenster) { return false; }
            public void AltMaskieren() { }
            public Task<bool> TastenFrei(int ms) { return Task.FromResult(true); }
            public bool Holen(IntPtr fenster) { return true; }

            public bool Kopieren()
            {
                if (Markiert != null) Xsel("--input", Markiert);
                return true;
            }

            public bool Einfuegen()
            {
                if (NimmtAn) Eingefuegt = Task.Run(() => Xsel("--output", null));
                return NimmtAn;
            }
        }

        private static string Xsel(string richtung, string eingabe)
        {
            // --clipboard uses the CLIPBOARD selection. With eingabe, xsel writes it; without
            // eingabe, xsel reads. Only the stream in use is redirected.
            ProcessStartInfo start = new ProcessStartInfo("xsel", "--clipboard " + richtung)
            {
                UseShellExecute = false,
                RedirectStandardInput = eingabe != null,
                RedirectStandardOutput = eingabe == null,
            };
            using (Process p = Process.Start(start))
            {
                if (eingabe != null) p.StandardInput.Write(eingabe);
                else eingabe = p.StandardOutput.ReadToEnd();
                // Closing stdin ends xsel's input; without it, WaitForExit would wait on a process
                // that is still reading.
                if (p.StartInfo.RedirectStandardInput) p.StandardInput.Close();
                p.WaitForExit();
                return eingabe;
            }
        }

        private readonly string ordner = Path.Combine(Path.GetTempPath(), "korrektur-test-" + Guid.NewGuid().ToString("N"));
        private readonly LokalerDienst dienst = new LokalerDienst();
        private readonly Einstellungen einst;

        public AblaufTests()
        {
            // WarteMs is static, so this value also stays set for any later test that uses Dienst.
            Dienst.WarteMs = 1;
            einst = Einstellungen.Laden(ordner);
            einst.SchluesselSetzen("geheim");
            // Requests go to the service's Messages path, matching the replies built with
            // LokalerDienst.Messages.
            einst.ApiAdresse = dienst.Basis + "v1/messages";
        }

        public void Dispose()
        {
            dienst.Dispose();
            if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
        }

        private Tuple<Ausgang, Ablauf> Starten(Fremdfenster ziel, bool uebersetzen = false)
        {
            return Oberflaeche.Ausfuehren(async () =>
            {
                Ablauf ablauf = new Ablauf(einst, ziel, new Hinweis());
                Ausgang a = await (uebersetzen ? ablauf.UebersetzenAsync() : ablauf.PruefenAsync());
                return Tuple.Create(a, ablauf);
            });
        }

        [Fact]
        public async Task KorrekturErsetztDieMarkierung()
        {
            // The clipboard is filled first, and the last assert checks that it holds this value
            // again after the paste.
            Xsel("--input", "vorher");
            dienst.Antwort(200, LokalerDienst.Messages("<korrektur>Das ist ein Test."));
            // The leading spaces and trailing newline are expected back in the pasted text,
            // although the reply has neither and no closing tag.
            Fremdfenster ziel = new Fremdfenster { Markiert = "  Das ist ein Tset.\n" };
            Tuple<Ausgang, Ablauf> r = Starten(ziel);
            Assert.Equal(Ausgang.Uebernommen, r.Item1);
            Assert.Equal("  Das ist ein Test.\n", await ziel.Eingefuegt);
            Assert.Equal("Tset", r.Item2.LetzteAenderungen[0].Alt);
            Assert.Contains("Das ist ein Tset.", dienst.Anfragen[0]);
            Assert.Equal("vorher", Xsel("--output", null));
        }

        [Fact]
        public void AbzweigungenVorDemDienst()
        {
            // Each Starten builds a new Ablauf. The clipboard is set to "alt" before the KeinText
            // cases, so a window that copies nothing, or only whitespace, must still yield
            // KeinText.
            Assert.Equal(Ausgang.Konsole, Starten(new Fremdfenster { Markiert = "x", Konsolenfenster = true }).Item1);
            Xsel("--input", "alt");
            Assert.Equal(Ausgang.KeinText, Starten(new Fremdfenster()).Item1);
            Assert.Equal(Ausgang.KeinText, Starten(new Fremdfenster { Markiert = " \n " }).Item1);
            // After the key is cleared, the flow must stop with KeinSchluessel. The final assert
            // shows that none of these branches sent a request.
            einst.SchluesselGeschuetzt = null;
            Assert.Equal(Ausgang.KeinSchluessel, Starten(new Fremdfenster { Markiert = "x" }).Item1);
            Assert.Empty(dienst.Anfragen);
        }

        [Fact]
        public void AntwortOhneRahmenOderAbgelehnteUebersetzungGehtInDieVorschau()
        {
            // A reply without the <korrektur> tag must open the preview instead of pasting.
            dienst.Antwort(200, LokalerDienst.Messages("Das ist ein Test."));
            Tuple<Ausgang, Ablauf> r = Starten(new Fremdfenster { Markiert = "Das ist ein Tset." });
            Assert.Equal(Ausgang.Vorschau, r.Item1);
            Assert.NotNull(r.Item2.OffeneVorschau);
            Oberflaeche.Ausfuehren(() => { r.Item2.OffeneVorschau.Close(); return Task.FromResult(0); });

            einst.Zielsprache = "Englisch";
            dienst.Antwort(200, LokalerDienst.Messages("<korrektur>This is a test."));
            // With NimmtAn false the paste is refused, so the translation also lands in the
            // preview. Anfragen[1] is this second request.
            r = Starten(new Fremdfenster { Markiert = "Das ist ein Test.", NimmtAn = false }, true);
            Assert.Equal(Ausgang.Vorschau, r.Item1);
            Assert.Equal("Korrektur – Übersetzung", r.Item2.OffeneVorschau.Text);
            Assert.Contains("Übersetze den Text in diese Sprache: Englisch.", dienst.Anfragen[1]);
            // Clicking Kopieren in the preview must put the translation on the clipboard.
            Oberflaeche.Ausfuehren(() => { r.Item2.OffeneVorschau.Kopieren.PerformClick(); return Task.FromResult(0); });
            Assert.Equal("This is a test.", Xsel("--output", null));
        }

        [Fact]
        public void EnterInDerVorschauUebernimmtAuchVonEinemKnopfAus()
        {
            string r = Oberflaeche.Ausfuehren(async () =>
            {
                string ereignis = null;
                using (VorschauFenster v = new VorschauFenster(new List<Stueck> { new Stueck(StueckArt.Neu, "Test") }, 1, null, true))
                {
                    v.Uebernommen += (s, e) => ereignis = "Übernommen";
                    v.Kopiert += (s, e) => ereignis = "Kopiert";
                    v.Show();
                    // Focus is on the Kopieren button, yet Enter sent by xdotool must raise
                    // Uebernommen rather than Kopiert.
                    v.Kopieren.Focus();
                    // The delay gives the window time to appear before xdotool searches for it by
                    // name.
                    await Task.Delay(300);
                    Process.Start("xdotool", "search --name Vorschau windowfocus --sync key Return").WaitForExit();
                    // The loop polls at most 100 times, 20 ms apart, which is about 2 seconds,
                    // before the window is disposed.
                    for (int i = 0; i < 100 && ereignis == null; i++) await Task.Delay(20);
                }
                return ereignis;
            });
            Assert.Equal("Übernommen", r);
        }
    }
}
