using System.Drawing;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Frame around an input field: a fine line, a little room inside and a background that
    /// warms up while the field has the focus. The field fills the frame. A single-line field
    /// gets its height from the font, a multi-line one takes the height set on the frame.
    /// </summary>
    internal sealed class Feldrahmen : Panel
    {
        private readonly Control feld;
        private bool fokus;

        public Feldrahmen(Control feld)
        {
            this.feld = feld;
            ResizeRedraw = true;
            Padding = new Padding(Dpi.X(8), Dpi.X(6), Dpi.X(8), Dpi.X(6));
            TextBoxBase text = feld as TextBoxBase;
            if (text != null) text.BorderStyle = BorderStyle.None;
            feld.Font = Aussehen.Schrift;
            feld.ForeColor = Aussehen.TextHell;
            feld.Dock = DockStyle.Fill;
            feld.Enter += delegate { Faerben(true); };
            feld.Leave += delegate { Faerben(false); };
            Faerben(false);
            Controls.Add(feld);
            Height = feld.Height + Padding.Vertical;
        }

        private void Faerben(bool an)
        {
            fokus = an;
            BackColor = feld.BackColor = an ? Aussehen.FeldFokus : Aussehen.Feld;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (Pen stift = new Pen(fokus ? Aussehen.GlutTief : Aussehen.Linie))
                e.Graphics.DrawRectangle(stift, 0, 0, Width - 1, Height - 1);
        }
    }
}
