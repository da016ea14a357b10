using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace Textkorrektur
{
    /// <summary>
    /// Tastatur und Vordergrundfenster über Win32: Tasten senden und abfragen, Fenster nach vorn
    /// holen, Tastenkombinationen benennen und prüfen. Zusatztasten sind Bits wie bei
    /// RegisterHotKey: Alt 1, Strg 2, Umschalt 4, Win 8.
    /// </summary>
    internal static class Tastatur
    {
        public const int F7 = 0x76, F8 = 0x77, F9 = 0x78;

        public const int Alt = 1, Strg = 2, Umschalt = 4, Win = 8;
        private const int VkUmschalt = 0x10, VkStrg = 0x11, VkAlt = 0x12, VkWinLinks = 0x5B, VkWinRechts = 0x5C;
        /// <summary>Bei Windows unbelegt: gedrückt bei gehaltenem Alt, damit dessen Loslassen kein Menü öffnet.</summary>
        private const int VkUnbelegt = 0xE8;

        [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr fenster);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr fenster, out uint prozess);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr fenster, StringBuilder name, int laenge);
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vk);
        [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint anzahl, Eingabe[] eingaben, int groesse);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr fenster);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr fenster);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr fenster, int art);
        [DllImport("kernel32.dll")] private static extern IntPtr OpenProcess(uint zugriff, bool erben, uint prozess);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr griff);
        [DllImport("advapi32.dll")] private static extern bool OpenProcessToken(IntPtr prozess, uint zugriff, out IntPtr token);
        [DllImport("advapi32.dll")] private static extern bool GetTokenInformation(IntPtr token, int klasse, out int wert, int laenge, out int geliefert);

        /// <summary>
        /// INPUT mit KEYBDINPUT in der Form von Win32 für 64 Bit: die Art an 0, die Vereinigung an 8,
        /// 40 Bytes insgesamt (so groß wie mit MOUSEINPUT).
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        private struct Eingabe
        {
            [FieldOffset(0)] public int Art;
            [FieldOffset(8)] public short Vk;
            [FieldOffset(10)] public short Scan;
            [FieldOffset(12)] public int Flags;
            [FieldOffset(16)] public int Zeit;
            [FieldOffset(24)] public IntPtr Extra;
        }

        /// <summary>Nummer des Prozesses, dem das Fenster gehört; 0, wenn es keins ist.</summary>
        public static uint Prozess(IntPtr fenster)
        {
            uint prozess;
            GetWindowThreadProcessId(fenster, out prozess);
            return prozess;
        }

        /// <summary>Konsolenfenster: dort bräche Strg+C das laufende Programm ab.</summary>
        public static bool Konsole(IntPtr fenster)
        {
            StringBuilder name = new StringBuilder(256);
            if (GetClassName(fenster, name, name.Capacity) == 0) return false;
            string klasse = name.ToString();
            return klasse == "ConsoleWindowClass" || klasse == "CASCADIA_HOSTING_WINDOW_CLASS";
        }

        /// <summary>
        /// Läuft das Fenster als Administrator, dieses Programm aber nicht? Dann weist Windows das
        /// Strg+C ab.
        /// </summary>
        public static bool Erhoeht(IntPtr fenster)
        {
            uint prozess = Prozess(fenster);
            return prozess != 0 && Erhoben(prozess) && !Erhoben((uint)Process.GetCurrentProcess().Id);
        }

        private static bool Erhoben(uint prozess)
        {
            IntPtr griff = OpenProcess(0x1000, false, prozess);          // PROCESS_QUERY_LIMITED_INFORMATION
            if (griff == IntPtr.Zero) return false;
            try
            {
                IntPtr token;
                // Das Token eines erhöhten Prozesses bleibt einem gewöhnlichen verschlossen.
                if (!OpenProcessToken(griff, 0x0008, out token)) return true;  // TOKEN_QUERY
                try
                {
                    int wert, laenge;
                    return GetTokenInformation(token, 20, out wert, 4, out laenge) && wert != 0;   // TokenElevation
                }
                finally { CloseHandle(token); }
            }
            finally { CloseHandle(griff); }
        }

        /// <summary>Ist Alt noch gedrückt, eine harmlose Taste dazwischen, damit sein Loslassen kein Menü öffnet.</summary>
        public static void AltMaskieren()
        {
            if (!Unten(VkAlt)) return;
            Eingabe[] e = { Taste(VkUnbelegt, false), Taste(VkUnbelegt, true) };
            SendInput((uint)e.Length, e, Marshal.SizeOf(typeof(Eingabe)));
        }

        /// <summary>Wartet, bis Strg, Alt, Umschalt und Win los sind; false, wenn sie es nach ms noch nicht sind.</summary>
        public static async Task<bool> TastenFrei(int ms)
        {
            Stopwatch uhr = Stopwatch.StartNew();
            while (Unten(VkStrg) || Unten(VkAlt) || Unten(VkUmschalt) || Unten(VkWinLinks) || Unten(VkWinRechts))
            {
                if (uhr.ElapsedMilliseconds >= ms) return false;
                await Task.Delay(15);
            }
            return true;
        }

        /// <summary>Strg plus Taste an das Fenster vorn; true, wenn alle Eingaben angenommen wurden.</summary>
        public static bool StrgPlus(int vk)
        {
            Eingabe[] e = { Taste(VkStrg, false), Taste(vk, false), Taste(vk, true), Taste(VkStrg, true) };
            return SendInput((uint)e.Length, e, Marshal.SizeOf(typeof(Eingabe))) == e.Length;
        }

        /// <summary>Holt das Fenster nach vorn, ein verkleinertes erst zurück auf seine Größe.</summary>
        public static bool Holen(IntPtr fenster)
        {
            if (IsIconic(fenster)) ShowWindow(fenster, 9);              // SW_RESTORE
            return SetForegroundWindow(fenster);
        }

        private static bool Unten(int vk) { return (GetAsyncKeyState(vk) & 0x8000) != 0; }

        private static Eingabe Taste(int vk, bool los)
        {
            Eingabe e = new Eingabe();
            e.Art = 1;                                                  // INPUT_KEYBOARD
            e.Vk = (short)vk;
            e.Flags = los ? 2 : 0;                                      // KEYEVENTF_KEYUP
            return e;
        }

        // ---------- Namen und Regeln ----------

        /// <summary>Deutscher Name der Kombination, etwa „Strg+Alt+K“, „Umschalt+F9“ oder „F7“.</summary>
        public static string Name(int vk, int mod)
        {
            StringBuilder b = new StringBuilder();
            if ((mod & Strg) != 0) b.Append("Strg+");
            if ((mod & Alt) != 0) b.Append("Alt+");
            if ((mod & Umschalt) != 0) b.Append("Umschalt+");
            if ((mod & Win) != 0) b.Append("Win+");
            return b.Append(TastenName(vk)).ToString();
        }

        private static string TastenName(int vk)
        {
            if (vk >= 0x70 && vk <= 0x87) return "F" + (vk - 0x6F);
            if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return ((char)vk).ToString();
            if (vk >= 0x60 && vk <= 0x69) return "Num " + (vk - 0x60);
            switch (vk)
            {
                case 0: return "keine Taste";
                case 0x08: return "Rücktaste";
                case 0x09: return "Tab";
                case 0x0D: return "Eingabe";
                case VkUmschalt: case 0xA0: case 0xA1: return "Umschalt";
                case VkStrg: case 0xA2: case 0xA3: return "Strg";
                case VkAlt: case 0xA4: case 0xA5: return "Alt";
                case 0x13: return "Pause";
                case 0x1B: return "Esc";
                case 0x20: return "Leertaste";
                case 0x21: return "Bild auf";
                case 0x22: return "Bild ab";
                case 0x23: return "Ende";
                case 0x24: return "Pos1";
                case 0x25: return "Pfeil links";
                case 0x26: return "Pfeil oben";
                case 0x27: return "Pfeil rechts";
                case 0x28: return "Pfeil unten";
                case 0x2C: return "Druck";
                case 0x2D: return "Einfg";
                case 0x2E: return "Entf";
                case VkWinLinks: case VkWinRechts: return "Win";
                default: return "Taste " + vk.ToString("X2");
            }
        }

        /// <summary>
        /// null, wenn die Kombination als Taste für das ganze System taugt, sonst ein kurzer Grund.
        /// </summary>
        public static string Pruefen(int vk, int mod)
        {
            if (vk == 0) return "Keine Taste gewählt.";
            if (vk == VkUmschalt || vk == VkStrg || vk == VkAlt || vk == VkWinLinks || vk == VkWinRechts || (vk >= 0xA0 && vk <= 0xA5))
                return "Strg, Alt, Umschalt und Win gehen nur zusammen mit einer weiteren Taste.";
            // Zum Schreiben gebrauchte Tasten fehlten sonst in jedem Programm.
            bool schreibt = (vk >= '0' && vk <= 'Z') || (vk >= 0x60 && vk <= 0x6F) || (vk >= 0xBA && vk <= 0xE2)
                            || vk == 0x08 || vk == 0x09 || vk == 0x0D || (vk >= 0x20 && vk <= 0x28) || vk == 0x2E;
            if (schreibt && (mod & (Strg | Alt | Win)) == 0)
                return Name(vk, mod) + " wird zum Schreiben gebraucht – bitte mit Strg, Alt oder Win kombinieren.";
            if (vk == 0x7B && mod == 0) return "F12 allein hält Windows für den Debugger frei.";
            return null;
        }
    }
}
