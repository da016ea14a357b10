using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Textkorrektur.Tests
{
    public class LogikTests
    {
        [Theory]
        [InlineData("  Hallo\r\n", "Hallo\nWelt", "  Hallo\r\nWelt\r\n")]
        [InlineData("\nZeile eins\nzwei ", "Zeile 1\r\nZwei", "\nZeile 1\nZwei ")]
        [InlineData("Alt\rMac", "Neu\nMac", "Neu\rMac")]
        [InlineData("einzeilig", "zwei\nZeilen", "zwei\r\nZeilen")]
        public void RandUndZeilenendenBleiben(string alt, string kernNeu, string erwartet)
        {
            Assert.Equal(erwartet, Logik.Zusammensetzen(Logik.Zerlegen(alt), kernNeu));
        }

        [Theory]
        [InlineData("Hier: <korrektur>\nText\n</korrektur> fertig", "Text", true)]
        [InlineData("<KORREKTUR><text>Text</text>", "Text", true)]
        [InlineData("  nur Text  ", "nur Text", false)]
        public void ErgebnisAusDemRahmen(string antwort, string erwartet, bool rahmen)
        {
            bool mitRahmen;
            Assert.Equal(erwartet, Logik.ErgebnisAusAntwort(antwort, out mitRahmen));
            Assert.Equal(rahmen, mitRahmen);
        }

        [Fact]
        public void UnterschiedeWortweiseMitZusammenhang()
        {
            List<Stueck> s = Logik.Unterschiede("Hallo Welt, das ist ein Tset.\r\nZweite Zeile", "Hallo, Welt, das ist ein Test.\r\nZweite Zeile");
            Assert.Equal("Hallo Welt, das ist ein Tset.\r\nZweite Zeile", string.Concat(s.Where(x => x.Art != StueckArt.Neu).Select(x => x.Text)));
            Assert.Equal("Hallo, Welt, das ist ein Test.\r\nZweite Zeile", string.Concat(s.Where(x => x.Art != StueckArt.Weg).Select(x => x.Text)));
            List<Aenderung> a = Logik.Aenderungen(s);
            Assert.Equal(new[] { "Hallo Welt → Hallo, Welt", "Tset → Test" }, a.Select(x => x.Alt + " → " + x.Neu));
            Assert.Equal("Hallo Welt  →  Hallo, Welt\nTset  →  Test", Ablauf.Liste(a, 6));
            Assert.Equal("Hallo Welt  →  Hallo, Welt\n… und 1 weitere", Ablauf.Liste(a, 1));
            Assert.Empty(Logik.Aenderungen(Logik.Unterschiede("gleich\n", "gleich\n")));
            // Buchstaben außerhalb der BMP (zwei UTF-16-Zeichen) bleiben im Zusammenhang ganz.
            Assert.Equal(new[] { "Ja \U0002000B → Ja, \U0002000B" }, Logik.Aenderungen(Logik.Unterschiede("Ja \U0002000B nein", "Ja, \U0002000B nein")).Select(x => x.Alt + " → " + x.Neu));
            Assert.Equal(new[] { "\U0002000B nein → \U0002000B, nein" }, Logik.Aenderungen(Logik.Unterschiede("\U0002000B nein", "\U0002000B, nein")).Select(x => x.Alt + " → " + x.Neu));
        }

        [Theory]
        [InlineData("Das ist ein Tset mit sechs Woertern", "Das ist ein Test mit sechs Wörtern", false)]
        [InlineData("Das ist ein Text mit sechs Wörtern", "Völlig andere Aussage hier ohne Bezug", true)]
        [InlineData("Ein Satz, der gut vierzig Zeichen lang ist.", "Ein Satz, der gut vierzig Zeichen lang ist. Und noch ein ganzer Satz dazu, viel länger.", true)]
        public void StarkVeraendert(string alt, string neu, bool stark)
        {
            Assert.Equal(stark, Logik.StarkVeraendert(alt, neu));
        }

        [Fact]
        public void ChatAntwortGleichtDieStoppgruendeAn()
        {
            Assert.Equal("max_tokens", Logik.ChatAntwortLesen("{\"choices\":[{\"message\":{\"content\":\"x\"},\"finish_reason\":\"length\"}]}").StopGrund);
            Assert.Equal("refusal", Logik.ChatAntwortLesen("{\"choices\":[{\"message\":{\"content\":null,\"refusal\":\"nein\"},\"finish_reason\":\"stop\"}]}").StopGrund);
            ModellAntwort a = Logik.ChatAntwortLesen("{\"choices\":[{\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"a\"},{\"type\":\"bild\",\"text\":\"b\"},{\"type\":\"text\",\"text\":\"c\"}]}}]}");
            Assert.Equal("ac", a.Text);
        }

        [Theory]
        [InlineData("[{\"error\":{\"message\":\"eins\"}}]", "eins")]
        [InlineData("{\"error\":\"zwei\"}", "zwei")]
        [InlineData("{\"message\":\"drei\"}", "drei")]
        [InlineData("<html>", null)]
        public void FehlerMeldungAusDemRumpf(string rumpf, string meldung)
        {
            Assert.Equal(meldung, Logik.FehlerMeldung(rumpf));
        }

        [Fact]
        public void AnfragenTragenNurGewuenschteFelder()
        {
            string messages = Logik.AnfrageJson("claude-sonnet-5-5", "  ", "Text", false, true);
            Assert.Contains("\"output_config\":{\"effort\":\"low\"}", messages);
            Assert.DoesNotContain("temperature", messages);
            Assert.Contains("\"max_tokens\":4612", messages);
            Assert.Contains("Korrigiere Rechtschreibung", messages);

            string chat = Logik.ChatAnfrageJson("m", Logik.UebersetzenRegeln(" Englisch "), "Text", true, null, null);
            Assert.Contains("\"temperature\":0", chat);
            Assert.Contains("Übersetze den Text in diese Sprache: Englisch.", chat);
            Assert.DoesNotContain("max_", chat);
            Assert.DoesNotContain("reasoning_effort", chat);
        }

        [Fact]
        public void AnrissKuerztAufEineZeile()
        {
            Assert.Equal("eins zwei drei", Logik.Anriss(" eins\r\n\tzwei   drei ", 20));
            Assert.Equal("eins…", Logik.Anriss("eins zwei", 6));
            Assert.Equal("ab…", Logik.Anriss("ab\U0001F600cd", 4));
        }
    }
}
