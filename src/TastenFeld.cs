using System;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Field that takes the key combination pressed in it and shows its name. Vk is the virtual
    /// key, Mod holds Win32's modifier bits: Alt 1, Strg 2, Umschalt 4, Win 8. Geaendert fires
    /// only for keys pressed here, not for Setzen.
    /// </summary>
    internal sealed class TastenFeld : TextBox
    {
        public event EventHandler Geaendert;
        public int Vk { get; private set; }
        public int Mod { get; private set; }

        /// <summary>Keys.Modifiers knows no Win key, so its state is followed here.</summary>
        private bool win;

        public TastenFeld()
        {
            ReadOnly = true;
            Cursor = Cursors.Hand;
        }

        public void Setzen(int vk, int mod)
        {
            Vk = vk;
            Mod = mod;
            Text = Tastatur.Name(vk, mod);
            // Schreibmarke ans Ende: so markiert das Feld beim Betreten nicht alles.
            Select(TextLength, 0);
        }

        /// <summary>
        /// Runs before the text box and the form see the key, so every combination lands here.
        /// Only Tab, Enter and Esc without modifiers keep their meaning: next field, save, close.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.Tab || keyData == (Keys.Tab | Keys.Shift)
                || keyData == Keys.Return || keyData == Keys.Escape)
                return base.ProcessCmdKey(ref msg, keyData);
            Keys taste = keyData & Keys.KeyCode;
            if (taste == Keys.LWin || taste == Keys.RWin)
            {
                win = true;
                return true;
            }

            // Zusatztasten allein ergeben noch keine Taste.
            if (taste == Keys.ShiftKey || taste == Keys.ControlKey || taste == Keys.Menu) return true;
            int mod = ((keyData & Keys.Alt) != 0 ? Tastatur.Alt : 0) | ((keyData & Keys.Control) != 0 ? Tastatur.Strg : 0)
                | ((keyData & Keys.Shift) != 0 ? Tastatur.Umschalt : 0) | (win ? Tastatur.Win : 0);
            Setzen((int)taste, mod);
            if (Geaendert != null) Geaendert(this, EventArgs.Empty);
            return true;
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.LWin || e.KeyCode == Keys.RWin) win = false;
            base.OnKeyUp(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            win = false;
            base.OnLeave(e);
        }
    }
}
