using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Kleine Helfer für das dunkle Aussehen: dunkle Bildlaufleisten, dunkle Titelleiste und eine
    /// Trennlinie oben.
    /// </summary>
    internal static class Bausteine
    {
        /// <summary>Since Windows 10 20H1. Older systems refuse it and keep the light bar.</summary>
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        /// <summary>
        /// Gives the control's scroll bars the dark theme. The theme belongs to the window handle,
        /// so it is applied again whenever the handle is created anew.
        /// </summary>
        public static void DunkleLeisten(Control c)
        {
            c.HandleCreated += delegate { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); };
            if (c.IsHandleCreated) SetWindowTheme(c.Handle, "DarkMode_Explorer", null);
        }

        // Eine feine Linie am oberen Rand, etwa über der Knopfleiste.
        public static void LinieOben(object sender, PaintEventArgs e)
        {
            Control c = (Control)sender;
            using (Pen stift = new Pen(Aussehen.Linie))
                e.Graphics.DrawLine(stift, 0, 0, c.Width, 0);
        }

        // Dunkle Titelleiste des Fensters.
        public static void DunklerRahmen(IntPtr fenster)
        {
            int an = 1;
            DwmSetWindowAttribute(fenster, DWMWA_USE_IMMERSIVE_DARK_MODE, ref an, sizeof(int));
        }
    }
}
