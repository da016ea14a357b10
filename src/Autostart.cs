/*
 * Manages one value under the current user's Run key: Eingetragen reports whether it exists, and
 * Setzen writes or removes it.
 */
using Microsoft.Win32;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>Im Run-Zweig des Benutzers eintragen: bei jeder Anmeldung mit --autostart starten.</summary>
    public static class Autostart
    {
        const string Pfad = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string Name = "Korrektur";

        public static bool Eingetragen()
        {
            // A missing key yields null, and only a string value counts as registered.
            using (var eintrag = Registry.CurrentUser.OpenSubKey(Pfad))
                return eintrag != null && eintrag.GetValue(Name) is string;
        }

        public static void Setzen(bool an)
        {
            using (var eintrag = Registry.CurrentUser.CreateSubKey(Pfad))
            {
                // The executable path is quoted so that spaces in it do not split the command
                // line.
                if (an)
                    eintrag.SetValue(Name, "\"" + Application.ExecutablePath + "\" --autostart");
                else if (eintrag.GetValue(Name) != null)
                    eintrag.DeleteValue(Name, false);
            }
        }
    }
}
