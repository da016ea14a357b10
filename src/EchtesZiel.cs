/*
 * Production implementation of IZiel that forwards each call to Tastatur or the process API: the
 * foreground window, checks on a given window, key handling, and copy and paste through
 * Tastatur.StrgPlus with 'C' and 'V'. Eigenes treats a window as its own when the window's process
 * id equals the current one.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Textkorrektur
{
    // Das echte Zielfenster: leitet alle IZiel-Aufrufe an die Tastatur- und Fensterfunktionen weiter.
    public sealed class EchtesZiel : IZiel
    {
        public IntPtr Vorne() { return Tastatur.GetForegroundWindow(); }
        public bool Eigenes(IntPtr fenster) { return (int)Tastatur.Prozess(fenster) == Process.GetCurrentProcess().Id; }
        public bool Konsole(IntPtr fenster) { return Tastatur.Konsole(fenster); }
        public bool Gibt(IntPtr fenster) { return Tastatur.IsWindow(fenster); }
        public bool Erhoeht(IntPtr fenster) { return Tastatur.Erhoeht(fenster); }
        public void AltMaskieren() { Tastatur.AltMaskieren(); }
        public Task<bool> TastenFrei(int ms) { return Tastatur.TastenFrei(ms); }
        public bool Kopieren() { return Tastatur.StrgPlus('C'); }
        public bool Einfuegen() { return Tastatur.StrgPlus('V'); }
        public bool Holen(IntPtr fenster) { return Tastatur.Holen(fenster); }
    }
}
