using System;
using System.IO;
using Xunit;

namespace Textkorrektur.Tests
{
    public class ProtokollTests
    {
        [Fact]
        public void GrosseDateiWandertWeg()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "korrektur-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                Protokoll.Eintrag(ordner, "erste Zeile");
                File.AppendAllText(Path.Combine(ordner, "protokoll.txt"), new string('x', 512 * 1024));
                Protokoll.Fehler(ordner, "danach");
                Assert.EndsWith("  FEHLER danach" + Environment.NewLine, File.ReadAllText(Path.Combine(ordner, "protokoll.txt")));
                Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(Path.Combine(ordner, "protokoll.txt")));
                Assert.Contains("erste Zeile", File.ReadAllText(Path.Combine(ordner, "protokoll.alt.txt")));
            }
            finally { Directory.Delete(ordner, true); }
        }

        [Fact]
        public void AutostartTraegtEinUndAus()
        {
            Autostart.Setzen(true);
            Assert.True(Autostart.Eingetragen());
            Autostart.Setzen(false);
            Assert.False(Autostart.Eingetragen());
        }
    }
}
