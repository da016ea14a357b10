// GERÜST: nur Signaturen, damit der Bau durchgeht; wird durch Tastatur.cs und Nachrichtenfenster.cs ersetzt.
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Textkorrektur
{
    internal static class Tastatur
    {
        public const int F7 = 0x76, F8 = 0x77, F9 = 0x78;
        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr fenster);
        public static uint Prozess(IntPtr fenster) { throw new NotImplementedException(); }
        public static bool Konsole(IntPtr fenster) { throw new NotImplementedException(); }
        public static bool Erhoeht(IntPtr fenster) { throw new NotImplementedException(); }
        public static void AltMaskieren() { throw new NotImplementedException(); }
        public static Task<bool> TastenFrei(int ms) { throw new NotImplementedException(); }
        public static bool StrgPlus(int vk) { throw new NotImplementedException(); }
        public static bool Holen(IntPtr fenster) { throw new NotImplementedException(); }
        public static string Name(int vk, int mod) { return "F" + (vk - 0x6F); }
        public static string Pruefen(int vk, int mod) { return null; }
    }

    internal sealed class Nachrichtenfenster : NativeWindow
    {
        public event EventHandler Taste, TasteErkennen, TasteUebersetzen, Zeigen, Beenden;
        public Nachrichtenfenster(string titel) { }
        public bool Anmelden(int id, int vk, int mod) { return false; }
        public void Abmelden() { }
        public void Schliessen() { }
    }
}
