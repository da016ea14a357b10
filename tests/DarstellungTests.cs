/*
 * Checks the icon file that Symbol.IcoSchreiben writes and the RTF that VorschauFenster.Rotstift
 * builds from diff pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Textkorrektur.Tests
{
    public class DarstellungTests
    {
        [Fact]
        public void SymbolDateiHatAchtGroessen()
        {
            string pfad = Path.GetTempFileName();
            try
            {
                Symbol.IcoSchreiben(pfad);
                byte[] ico = File.ReadAllBytes(pfad);
                // The ICO header is reserved 0, type 1 and 8 entries. Each entry is 16 bytes, so
                // entry 8 starts at 6 + 7·16, with its size at +8 and its offset at +12.
                Assert.Equal(new byte[] { 0, 0, 1, 0, 8, 0 }, new ArraySegment<byte>(ico, 0, 6));
                // Der letzte Eintrag (256) ist ein PNG und endet genau am Dateiende.
                int laenge = BitConverter.ToInt32(ico, 6 + 7 * 16 + 8), anfang = BitConverter.ToInt32(ico, 6 + 7 * 16 + 12);
                Assert.Equal(ico.Length, anfang + laenge);
                Assert.Equal(0x89, ico[anfang]);
                // ico[6] is the width of the first entry. Its image begins with a 40-byte
                // BITMAPINFOHEADER, so it is stored as a BMP, not a PNG.
                Assert.Equal(16, ico[6]);
                Assert.Equal(40, BitConverter.ToInt32(ico, BitConverter.ToInt32(ico, 6 + 12)));
            }
            finally { File.Delete(pfad); }
        }

        [Fact]
        public void RotstiftFaerbtUndMaskiert()
        {
            string rtf = VorschauFenster.Rotstift(new List<Stueck>
            {
                new Stueck(StueckArt.Gleich, "a{b}\\"),
                new Stueck(StueckArt.Weg, "Tset"),
                new Stueck(StueckArt.Neu, "Test"),
                new Stueck(StueckArt.Gleich, "\r\nÄ\t"),
            }, 10.5f);
            Assert.StartsWith("{\\rtf1\\ansi", rtf);
            // \fs counts half points: 10.5 × 2 = 21. \sl276 with \slmult1 is 276/240 = 1.15 line
            // spacing.
            Assert.Contains("\\fs21\\sl276\\slmult1\\cf1 ", rtf);
            Assert.Contains("\\cf1\\highlight0\\strike0 a\\{b\\}\\\\\\cf2\\highlight3\\strike Tset\\cf4\\highlight5\\strike0 Test\\cf1\\highlight0\\strike0 \\par \\u196?\\tab }", rtf);
        }
    }
}
