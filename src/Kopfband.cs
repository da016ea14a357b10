using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Header band at the top of a window: a small overline above a large title, with a glowing
    /// line along the bottom edge.
    /// </summary>
    internal sealed class Kopfband : Control
    {
        private readonly string titel;
        private readonly string ueberzeile;

        public Kopfband(string titel, string ueberzeile)
        {
            this.titel = titel;
            this.ueberzeile = ueberzeile.ToUpper();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            Dock = DockStyle.Top;
            BackColor = Aussehen.Grund;
            Height = Dpi.X(34) + Aussehen.Ueberzeile.Height + Aussehen.Titel.Height;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            int x = Dpi.X(22), y = Dpi.X(16);
            TextRenderer.DrawText(e.Graphics, ueberzeile, Aussehen.Ueberzeile, new Point(x, y),
                Aussehen.GlutHell, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(e.Graphics, titel, Aussehen.Titel,
                new Point(x - Dpi.X(1), y + Aussehen.Ueberzeile.Height + Dpi.X(2)),
                Aussehen.TextHell, TextFormatFlags.NoPrefix);
            // Die Glut läuft von links her ins Dunkel aus.
            Rectangle linie = new Rectangle(0, Height - Dpi.X(2), Width, Dpi.X(2));
            using (LinearGradientBrush pinsel = new LinearGradientBrush(linie, Aussehen.Glut, Aussehen.Linie, 0f))
                e.Graphics.FillRectangle(pinsel, linie);
        }
    }

    // Überschrift eines Abschnitts, klein und in Großbuchstaben.
    internal sealed class Ueberzeile : Label
    {
        public Ueberzeile(string text)
        {
            AutoSize = true;
            UseMnemonic = false;
            Font = Aussehen.Ueberzeile;
            ForeColor = Aussehen.GlutHell;
            Text = text;
        }

        public override string Text
        {
            get { return base.Text; }
            set { base.Text = value == null ? null : value.ToUpper(); }
        }
    }
}
