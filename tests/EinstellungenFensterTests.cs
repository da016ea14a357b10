using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Textkorrektur.Tests
{
    [Collection("Oberflaeche")]
    public class EinstellungenFensterTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "korrektur-test-" + Guid.NewGuid().ToString("N"));
        private readonly Einstellungen einst;
        private int[] probiert;

        public EinstellungenFensterTests()
        {
            einst = Einstellungen.Laden(ordner);
            einst.EigenerOrdner = true;
        }

        public void Dispose() { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); }

        /// <summary>Füllt das Fenster wie ein Benutzer, klickt „Speichern“ und gibt zurück, ob es sich schloss.</summary>
        private DialogResult Speichern(Action<EinstellungenFenster> eintragen, int belegt = 0)
        {
            using (EinstellungenFenster f = new EinstellungenFenster(einst, tasten => { probiert = tasten; return belegt; }))
            {
                f.Show();
                eintragen(f);
                f.Speichern.PerformClick();
                return f.DialogResult;
            }
        }

        [Fact]
        public void SpeichernSchreibtTastenSchluesselUndModell()
        {
            DialogResult r = Oberflaeche.Ausfuehren(() => Task.FromResult(Speichern(f =>
            {
                f.Schluessel.Text = "sk-ant-neu";
                f.Modell.Text = "claude-sonnet-5-5";
                f.Taste.Setzen(0x4B, 3);
                f.Vorschau.Checked = true;
            })));
            Assert.Equal(DialogResult.OK, r);
            Assert.Equal(new[] { 0x4B, 3, 0x77, 0, 0x78, 4 }, probiert);
            Einstellungen neu = Einstellungen.Laden(ordner);
            Assert.Equal("sk-ant-neu", neu.SchluesselLesen());
            Assert.Equal("claude-sonnet-5-5", neu.Modell);
            Assert.Equal(new[] { 0x4B, 3 }, new[] { neu.TasteVk, neu.TasteMod });
            Assert.True(neu.Vorschau);
            Assert.Null(neu.Regeln);
            Assert.Null(neu.Zielsprache);
        }

        [Fact]
        public void DoppelteOderBelegteTasteHaeltDasFensterOffen()
        {
            DialogResult[] r = Oberflaeche.Ausfuehren(() => Task.FromResult(new[]
            {
                Speichern(f => { f.Schluessel.Text = "sk-ant-neu"; f.TasteOcr.Setzen(0x76, 0); }),
                probiert == null ? DialogResult.None : DialogResult.Abort,
                Speichern(f => f.Schluessel.Text = "sk-ant-neu", 3),
                Speichern(f => { }),
            }));
            // Doppelt, vom Programm nicht anzumelden, ohne Schlüssel: jedes Mal bleibt das Fenster offen.
            Assert.Equal(new[] { DialogResult.None, DialogResult.None, DialogResult.None, DialogResult.None }, r);
            Assert.NotNull(probiert);
            Assert.False(File.Exists(Path.Combine(ordner, "einstellungen.json")));
        }

        [Fact]
        public void TestergebnisNachAnbieterwechselBleibtVerborgen()
        {
            using (LokalerDienst d = new LokalerDienst())
            using (ManualResetEventSlim weiter = new ManualResetEventSlim())
            {
                d.Antwort(a => { weiter.Wait(10000); return Tuple.Create(200, LokalerDienst.Chat("<korrektur>Test</korrektur>")); });
                bool sichtbar = Oberflaeche.Ausfuehren(async () =>
                {
                    using (EinstellungenFenster f = new EinstellungenFenster(einst, tasten => 0))
                    {
                        f.Show();
                        f.Anbieterwahl.SelectedIndex = 2;
                        f.AdresseFeld.Text = d.Basis + "v1/chat/completions";
                        f.Testen.PerformClick();
                        // Während der Prüfung zurück zu Claude, das ohne Schlüssel nichts prüfen kann.
                        f.Anbieterwahl.SelectedIndex = 0;
                        weiter.Set();
                        while (!f.Testen.Enabled) await Task.Delay(20);
                        return f.TestErgebnis.Visible;
                    }
                });
                Assert.Single(d.Anfragen);
                Assert.False(sichtbar);
            }
        }
    }
}
