using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace Textkorrektur.Tests
{
    [Collection("Oberflaeche")]
    public class SteuerungTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "korrektur-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); }

        [Fact]
        public void StartZeigtHinweisOderEinstellungen()
        {
            Einstellungen einst = Einstellungen.Laden(ordner);
            einst.EigenerOrdner = true;
            string[] gesehen = Oberflaeche.Ausfuehren(async () =>
            {
                // Ohne Schlüssel öffnet sich das Einstellungsfenster, sobald die Nachrichtenschleife läuft.
                string fenster;
                using (Steuerung ohne = new Steuerung(einst, "Korrektur-test-1", false, true))
                {
                    await Task.Delay(500);
                    EinstellungenFenster offen = Application.OpenForms.OfType<EinstellungenFenster>().Single();
                    fenster = offen.Text;
                    offen.Close();
                    ohne.ExitThread();
                }
                einst.SchluesselSetzen("sk-ant-test");
                using (Steuerung mit = new Steuerung(einst, "Korrektur-test-2", false, true))
                {
                    Hinweis hinweis = Application.OpenForms.OfType<Hinweis>().Single(h => h.Visible);
                    string titel = Texte(hinweis).First(t => t.Length > 0);
                    mit.ExitThread();
                    return new[] { fenster, titel, Application.OpenForms.OfType<Hinweis>().Count().ToString() };
                }
            });
            Assert.Equal(new[] { "Korrektur – Einstellungen", "Korrektur läuft", "0" }, gesehen);
        }

        private static System.Collections.Generic.IEnumerable<string> Texte(Control c)
        {
            return new[] { c is Form ? "" : c.Text }.Concat(c.Controls.Cast<Control>().SelectMany(Texte));
        }
    }
}
