// GERÜST: nur Signaturen, damit der Bau durchgeht; wird durch Texterkennung.cs und Bereichswahl.cs ersetzt.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Textkorrektur
{
    internal static class Texterkennung
    {
        public static Bitmap Aufnehmen(Rectangle bereich) { throw new NotImplementedException(); }
        public static Task<string> Lesen(Bitmap bild) { throw new NotImplementedException(); }
    }
    internal sealed class Bereichswahl : Form
    {
        public Bereichswahl(Bitmap bild, Rectangle alles) { }
        public Rectangle Auswahl { get; private set; }
    }
}
