// GERÜST: nur Signaturen, damit der Bau durchgeht; wird durch die echten Steuerelemente ersetzt.
using System;
using System.Windows.Forms;

namespace Textkorrektur
{
    internal sealed class Hinweis : Form
    {
        public void Zeigen(HinweisArt art, string titel, string text = null, string fuss = null, string knopf = null, Action aktion = null) { }
        public void Arbeit(string titel, string text, Action abbrechen) { }
        public void Verbergen() { }
    }
    internal sealed class Knopf : Button { public Knopf(KnopfArt art) { } }
    internal sealed class Auswahl : ComboBox { }
    internal sealed class Wahl : RadioButton { }
    internal sealed class Haken : CheckBox { }
    internal sealed class Ueberzeile : Label { public Ueberzeile(string text) { Text = text; } }
    internal sealed class Feldrahmen : Panel { public Feldrahmen(Control feld) { Controls.Add(feld); } }
    internal sealed class TastenFeld : TextBox
    {
        public event EventHandler Geaendert;
        public int Vk { get; private set; }
        public int Mod { get; private set; }
        public void Setzen(int vk, int mod) { Vk = vk; Mod = mod; }
    }
    internal sealed class Kopfband : Panel { public Kopfband(string titel, string ueberzeile) { } }
    internal sealed class Menuefarben : ToolStripProfessionalRenderer { }
    internal static class Bausteine
    {
        public static void DunkleLeisten(Control c) { }
        public static void LinieOben(object sender, PaintEventArgs e) { }
        public static void DunklerRahmen(IntPtr fenster) { }
    }
}
