using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Textkorrektur.Tests
{
    public class DienstTests
    {
        private static readonly KiAnbieter OpenAi = KiAnbieter.Finden("openai");

        public DienstTests() { Dienst.WarteMs = 1; }

        private static Task<Korrektur> Pruefen(KiAnbieter ki, LokalerDienst d, string modell, string pfad = "v1/messages")
        {
            return Dienst.Pruefen(ki, d.Basis + pfad, "geheim", modell, null, "Das ist ein Tset.", CancellationToken.None);
        }

        [Fact]
        public async Task MessagesLiefertKorrektur()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(200, LokalerDienst.Messages("<korrektur>\nDas ist ein Test.\n"));
                Korrektur k = await Pruefen(KiAnbieter.Claude, d, "claude-haiku-4-5");
                Assert.Equal("Das ist ein Test.", k.Kern);
                Assert.True(k.MitRahmen);
                Assert.Equal(12, k.EingabeTokens);
                Assert.Equal(7, k.AusgabeTokens);
                Assert.Equal("geheim", d.Koepfe[0]["x-api-key"]);
                Assert.Contains("\"temperature\":0", d.Anfragen[0]);
                Assert.Contains("Das ist ein Tset.", d.Anfragen[0]);
            }
        }

        [Fact]
        public async Task ChatLiefertKorrektur()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(200, LokalerDienst.Chat("Gern: <korrektur>Das ist ein Test.</korrektur>"));
                Korrektur k = await Pruefen(OpenAi, d, "chat-eins", "v1/chat/completions");
                Assert.Equal("Das ist ein Test.", k.Kern);
                Assert.Equal("Bearer geheim", d.Koepfe[0]["Authorization"]);
                Assert.Contains("\"max_completion_tokens\":", d.Anfragen[0]);
                Assert.Contains("\"reasoning_effort\":\"low\"", d.Anfragen[0]);
            }
        }

        [Fact]
        public async Task VoruebergehendeFehlerWerdenZweimalWiederholt()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(503, "{}");
                d.Antwort(429, "{\"error\":{\"message\":\"slow down\"}}");
                d.Antwort(200, LokalerDienst.Messages("<korrektur>Gut."));
                Assert.Equal("Gut.", (await Pruefen(KiAnbieter.Claude, d, "wieder-1")).Kern);
                Assert.Equal(3, d.Anfragen.Count);

                for (int i = 0; i < 3; i++) d.Antwort(500, "{}");
                var f = await Assert.ThrowsAsync<KorrekturFehler>(() => Pruefen(KiAnbieter.Claude, d, "wieder-2"));
                Assert.Equal("Störung bei Anthropic (HTTP 500). Bitte gleich noch einmal.", f.Message);
                Assert.Equal(6, d.Anfragen.Count);
            }
        }

        [Fact]
        public async Task FehlendesGuthabenWirdNichtWiederholt()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(429, "{\"error\":{\"message\":\"You exceeded your current quota\"}}");
                var f = await Assert.ThrowsAsync<KorrekturFehler>(() => Pruefen(OpenAi, d, "quote", "v1/chat/completions"));
                Assert.StartsWith("Kein Guthaben oder Kontingent mehr bei OpenAI", f.Message);
                Assert.Single(d.Anfragen);
            }
        }

        [Fact]
        public async Task AbgelehnteOptionFaelltWeg()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(400, "{\"error\":{\"message\":\"Unsupported parameter: 'reasoning_effort'\"}}");
                d.Antwort(400, "{\"error\":{\"message\":\"Unsupported parameter: 'max_completion_tokens'\"}}");
                d.Antwort(200, LokalerDienst.Chat("<korrektur>Ja.</korrektur>"));
                Assert.Equal("Ja.", (await Pruefen(OpenAi, d, "ohne-option", "v1/chat/completions")).Kern);
                Assert.DoesNotContain("reasoning_effort", d.Anfragen[1]);
                Assert.Contains("max_completion_tokens", d.Anfragen[1]);
                Assert.DoesNotContain("max_completion_tokens", d.Anfragen[2]);

                // Die Sperre bleibt für Anbieter und Modell: die nächste Anfrage kommt gleich ohne beide Felder.
                d.Antwort(200, LokalerDienst.Chat("<korrektur>Ja.</korrektur>"));
                await Pruefen(OpenAi, d, "ohne-option", "v1/chat/completions");
                Assert.DoesNotContain("reasoning_effort", d.Anfragen[3]);
                Assert.DoesNotContain("max_completion_tokens", d.Anfragen[3]);
            }
        }

        [Theory]
        [InlineData(401, "{\"error\":{\"message\":\"invalid x-api-key\"}}", "Der API-Schlüssel wird abgelehnt. Bitte in den Einstellungen prüfen.")]
        [InlineData(404, "{\"error\":{\"message\":\"model: fehlt-1\"}}", "Das Modell „fehlt-1“ gibt es nicht oder es ist für diesen Schlüssel nicht freigeschaltet.")]
        [InlineData(404, "Not Found", "Die Adresse der API wurde nicht gefunden (HTTP 404).")]
        [InlineData(400, "{\"detail\":\"kaputt\"}", "Anfrage abgelehnt (HTTP 400): kaputt")]
        [InlineData(200, "{\"content\":[],\"stop_reason\":\"refusal\"}", "Das Modell hat die Bearbeitung dieses Textes abgelehnt.")]
        [InlineData(200, "{\"content\":[{\"type\":\"text\",\"text\":\"<korrektur>Das\"}],\"stop_reason\":\"max_tokens\"}", "Die Antwort wurde abgeschnitten. Bitte weniger Text auf einmal markieren.")]
        [InlineData(200, "{\"content\":[{\"type\":\"text\",\"text\":\"<korrektur> \"}]}", "Das Modell hat keinen Text zurückgegeben.")]
        [InlineData(200, "kein json", "Unlesbare Antwort von Anthropic.")]
        public async Task FehlerWerdenVerstaendlich(int status, string rumpf, string meldung)
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(status, rumpf);
                var f = await Assert.ThrowsAsync<KorrekturFehler>(() => Pruefen(KiAnbieter.Claude, d, "fehlt-1"));
                Assert.Equal(meldung, f.Message);
            }
        }

        [Fact]
        public async Task OhneVerbindungNenntDenRechner()
        {
            string adresse;
            using (var d = new LokalerDienst()) adresse = d.Basis;
            var f = await Assert.ThrowsAsync<KorrekturFehler>(() => Dienst.Pruefen(KiAnbieter.Finden("eigen"),
                adresse + "v1/chat/completions", "", "m", null, "Text", CancellationToken.None));
            Assert.StartsWith("Keine Verbindung zu " + new Uri(adresse).Authority + ":", f.Message);
        }

        [Fact]
        public async Task ModelleKommenVonDerModellAdresse()
        {
            using (var d = new LokalerDienst())
            {
                d.Antwort(200, "{\"data\":[{\"id\":\"models/b-modell\"},{\"id\":\"a-modell\"},{\"id\":\"text-embedding-3\"},{\"id\":\"b-modell\"}]}");
                var liste = await Dienst.Modelle(KiAnbieter.Claude, d.Basis + "v1/messages", "geheim", CancellationToken.None);
                Assert.Equal(new[] { "a-modell", "b-modell" }, liste);
                Assert.Equal("/v1/models?limit=1000", d.Pfade[0]);
            }
            Assert.Equal("http://localhost:11434/v1/models",
                Dienst.ModellAdresse(KiAnbieter.Finden("ollama"), "http://localhost:11434/v1/chat/completions/ "));
        }
    }
}
