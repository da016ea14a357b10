using System;
using System.IO;
using Xunit;

namespace Textkorrektur.Tests
{
    public class EinstellungenTests : IDisposable
    {
        private readonly string ordner = Path.Combine(Path.GetTempPath(), "korrektur-test-" + Guid.NewGuid().ToString("N"));

        public EinstellungenTests() { Directory.CreateDirectory(ordner); }

        public void Dispose() { Directory.Delete(ordner, true); }

        private Einstellungen Laden(string json)
        {
            File.WriteAllText(Path.Combine(ordner, "einstellungen.json"), json);
            return Einstellungen.Laden(ordner);
        }

        [Fact]
        public void UngueltigeTastenWerdenZurueckgesetzt()
        {
            // A ohne Zusatztaste taugt nicht; danach liegen Texterkennung und Übersetzen auf F7.
            Einstellungen e = Laden("{\"Anbieter\":\"OPENAI\",\"TasteVk\":65,\"TasteMod\":0,\"TasteOcrVk\":118,\"TasteOcrMod\":0,\"TasteUeVk\":118,\"TasteUeMod\":0}");
            Assert.Equal(new[] { 0x76, 0, 0x77, 0, 0x78, 4 },
                new[] { e.TasteVk, e.TasteMod, e.TasteOcrVk, e.TasteOcrMod, e.TasteUeVk, e.TasteUeMod });
            Assert.Equal("openai", e.Anbieter);

            // Hält schon die Texterkennung Umschalt+F9, bekommt das Übersetzen eine F-Taste ohne Zusatztaste.
            e = Laden("{\"TasteOcrVk\":120,\"TasteOcrMod\":4,\"TasteUeVk\":120,\"TasteUeMod\":4}");
            Assert.Equal(new[] { 0x78, 4, 0x78, 0 }, new[] { e.TasteOcrVk, e.TasteOcrMod, e.TasteUeVk, e.TasteUeMod });
        }

        [Fact]
        public void UnlesbareDateiGibtVorgaben()
        {
            Einstellungen e = Laden("{ kaputt");
            Assert.Equal("claude", e.Anbieter);
            Assert.Equal(Dienst.StandardModell, e.Modell);
            Assert.Equal(ordner, e.Ordner);
            Assert.Contains("Einstellungen unlesbar", File.ReadAllText(Path.Combine(ordner, "protokoll.txt")));
            Assert.Equal("Kein API-Schlüssel hinterlegt", e.Fehlt()[0]);
        }

        [Fact]
        public void WechselnBehaeltDenZugangJedesAnbieters()
        {
            Einstellungen e = Einstellungen.Laden(ordner);
            e.SchluesselSetzen("sk-ant-eins");
            e.ApiAdresse = "http://127.0.0.1:9/v1/messages";
            e.Wechseln("openai");
            Assert.Equal("openai", e.Ki.Kennung);
            Assert.Equal("gpt-5-mini", e.Modell);
            Assert.Equal("", e.SchluesselLesen());
            Assert.Equal("https://api.openai.com/v1/chat/completions", e.Adresse());
            Assert.False(e.Gemerkt.ContainsKey("openai"));

            e.Wechseln("claude");
            Assert.Equal("sk-ant-eins", e.SchluesselLesen());
            Assert.Equal("http://127.0.0.1:9/v1/messages", e.Adresse());
            Assert.Equal(Dienst.StandardModell, e.Modell);
            Assert.True(e.Gemerkt.ContainsKey("openai"));
            Assert.False(e.Gemerkt.ContainsKey("claude"));
        }

        [Fact]
        public void SpeichernUndLadenGebenDasselbe()
        {
            Einstellungen e = Einstellungen.Laden(ordner);
            e.SchluesselSetzen("sk-ant-zwei");
            e.Zielsprache = "Französisch";
            e.TasteVk = 0x4B;
            e.TasteMod = 3;
            e.Wechseln("ollama");
            e.Modell = "llama3.2";
            e.Speichern();
            e.Speichern();
            Assert.DoesNotContain("sk-ant-zwei", File.ReadAllText(Path.Combine(ordner, "einstellungen.json")));

            Einstellungen f = Einstellungen.Laden(ordner);
            Assert.Equal("ollama", f.Anbieter);
            Assert.Equal("llama3.2", f.Modell);
            Assert.Equal("Französisch", f.Zielsprache);
            Assert.Equal(new[] { 0x4B, 3 }, new[] { f.TasteVk, f.TasteMod });
            Assert.Null(f.Fehlt());
            f.Wechseln("claude");
            Assert.Equal("sk-ant-zwei", f.SchluesselLesen());
        }

        [Theory]
        [InlineData("https://example.org/v1/chat/completions", true)]
        [InlineData("http://127.0.0.1:8080/v1", true)]
        [InlineData("HTTP://localhost:11434/v1/chat/completions", true)]
        [InlineData("http://example.org/v1", false)]
        [InlineData("http://localhost/v1", false)]
        [InlineData("https://", false)]
        public void NurVerschluesseltOderAufDiesemPc(string adresse, bool erlaubt)
        {
            Assert.Equal(erlaubt, Einstellungen.AdresseErlaubt(adresse));
        }
    }
}
