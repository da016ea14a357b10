using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Unsichtbares Fenster, das die Tasten anmeldet und ihre Nachrichten empfängt. Es liegt auf
    /// oberster Ebene (kein reines Nachrichtenfenster), damit ein zweiter Start es mit
    /// FindWindow über den Titel findet und mit WM_APP+1 weckt.
    /// </summary>
    internal sealed class Nachrichtenfenster : NativeWindow
    {
        private const int WmClose = 0x0010;
        private const int WmHotkey = 0x0312;
        internal const int WmZeigen = 0x8001;                 // WM_APP + 1
        /// <summary>Gehaltene Tasten wiederholen sich nicht, sonst bräche die zweite Meldung den Lauf ab.</summary>
        private const int ModOhneWiederholung = 0x4000;

        [DllImport("user32.dll", SetLastError = true)] private static extern bool RegisterHotKey(IntPtr fenster, int id, int mod, int vk);
        [DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr fenster, int id);

        public event EventHandler Taste, TasteErkennen, TasteUebersetzen, Zeigen, Beenden;

        public Nachrichtenfenster(string titel)
        {
            CreateParams cp = new CreateParams();
            cp.Caption = titel;
            CreateHandle(cp);
        }

        /// <summary>Meldet die Taste unter der Nummer an; false, wenn sie schon vergeben ist.</summary>
        public bool Anmelden(int id, int vk, int mod)
        {
            // Eine frühere Taste unter derselben Nummer bliebe sonst zusätzlich angemeldet.
            UnregisterHotKey(Handle, id);
            return RegisterHotKey(Handle, id, mod | ModOhneWiederholung, vk);
        }

        /// <summary>Gibt alle drei Tasten frei.</summary>
        public void Abmelden()
        {
            for (int id = 1; id <= 3; id++) UnregisterHotKey(Handle, id);
        }

        public void Schliessen()
        {
            if (Handle == IntPtr.Zero) return;
            Abmelden();
            // Monos WinForms hält jedes NativeWindow beim Zerstören für das eines Steuerelements
            // und scheitert an der Umwandlung; dann nur loslassen, das Fenster endet mit dem Prozess.
            try { DestroyHandle(); }
            catch (InvalidCastException) { ReleaseHandle(); }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmHotkey)
            {
                // 1 prüfen, 2 Texterkennung, 3 übersetzen
                int id = m.WParam.ToInt32();
                Melden(id == 1 ? Taste : id == 2 ? TasteErkennen : id == 3 ? TasteUebersetzen : null);
                return;
            }
            if (m.Msg == WmZeigen) { Melden(Zeigen); return; }
            if (m.Msg == WmClose) { Melden(Beenden); return; }
            base.WndProc(ref m);
        }

        private void Melden(EventHandler h)
        {
            if (h != null) h(this, EventArgs.Empty);
        }
    }
}
