using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace Textkorrektur.Tests
{
    [Collection("Oberflaeche")]
    public class TastaturTests
    {
        [Theory]
        [InlineData(0x76, 0, null)]
        [InlineData(0x4B, 3, null)]
        [InlineData(0x78, 4, null)]
        [InlineData(0x7B, 2, null)]
        [InlineData(0, 2, "Keine Taste gewählt.")]
        [InlineData(0x11, 1, "Strg, Alt, Umschalt und Win gehen nur zusammen mit einer weiteren Taste.")]
        [InlineData(0x4B, 4, "Umschalt+K wird zum Schreiben gebraucht – bitte mit Strg, Alt oder Win kombinieren.")]
        [InlineData(0x20, 0, "Leertaste wird zum Schreiben gebraucht – bitte mit Strg, Alt oder Win kombinieren.")]
        [InlineData(0x7B, 0, "F12 allein hält Windows für den Debugger frei.")]
        public void NurTastenFuerDasGanzeSystem(int vk, int mod, string grund)
        {
            Assert.Equal(grund, Tastatur.Pruefen(vk, mod));
        }

        [Fact]
        public void NamenAufDeutsch()
        {
            Assert.Equal("Strg+Alt+K", Tastatur.Name(0x4B, 3));
            Assert.Equal("Umschalt+F9", Tastatur.Name(Tastatur.F9, 4));
            Assert.Equal("Strg+Umschalt+Win+Num 5", Tastatur.Name(0x65, 14));
        }

        [Fact]
        public void TasteErreichtDasFensterUndWirdBeimPausierenFrei()
        {
            bool[] r = Oberflaeche.Ausfuehren(async () =>
            {
                Nachrichtenfenster eins = new Nachrichtenfenster("Korrektur-test-a");
                Nachrichtenfenster zwei = new Nachrichtenfenster("Korrektur-test-b");
                TaskCompletionSource<bool> gedrueckt = new TaskCompletionSource<bool>();
                zwei.Taste += (s, e) => gedrueckt.TrySetResult(true);
                bool erst = eins.Anmelden(1, 0x7A, 2);
                bool belegt = zwei.Anmelden(1, 0x7A, 2);
                eins.Abmelden();
                bool frei = zwei.Anmelden(1, 0x7A, 2);
                Process.Start("xdotool", "key ctrl+F11").WaitForExit();
                bool angekommen = await Task.WhenAny(gedrueckt.Task, Task.Delay(5000)) == gedrueckt.Task;
                eins.Schliessen();
                zwei.Schliessen();
                return new[] { erst, belegt, frei, angekommen };
            });
            Assert.Equal(new[] { true, false, true, true }, r);
        }
    }
}
