using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Dark look for the tray menu. Disabled entries are drawn here, because the base renderer
    /// would paint them in the system grey: an entry with its own colour keeps it, the others
    /// turn grey.
    /// </summary>
    internal sealed class Menuefarben : ToolStripProfessionalRenderer
    {
        private static readonly Color Gewaehlt = Aussehen.Ueber(Aussehen.Karte, Aussehen.Glut, 0.22);

        public Menuefarben() : base(new Farben())
        {
            RoundedEdges = false;
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            Color farbe = e.Item.ForeColor;
            if (!e.Item.Enabled && farbe == e.ToolStrip.ForeColor) farbe = Aussehen.Grau;
            TextRenderer.DrawText(e.Graphics, e.Text, e.TextFont, e.TextRectangle, farbe, e.TextFormat);
        }

        // Kein heller Streifen für die Bilder: der Grund des Menüs läuft durch.
        protected override void OnRenderImageMargin(ToolStripRenderEventArgs e)
        {
        }

        // Der Haken vor „Pausieren“, in Glut statt in Schwarz.
        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            Rectangle r = e.ImageRectangle;
            using (Pen stift = new Pen(Aussehen.GlutHell, Dpi.X(2)))
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                e.Graphics.DrawLines(stift, new[]
                {
                    new Point(r.Left + r.Width / 5, r.Top + r.Height / 2),
                    new Point(r.Left + r.Width * 2 / 5, r.Bottom - r.Height / 4),
                    new Point(r.Right - r.Width / 5, r.Top + r.Height / 4)
                });
            }
        }

        private sealed class Farben : ProfessionalColorTable
        {
            public override Color ToolStripDropDownBackground { get { return Aussehen.Karte; } }
            public override Color MenuBorder { get { return Aussehen.LinieStark; } }
            public override Color MenuItemBorder { get { return Gewaehlt; } }
            public override Color MenuItemSelected { get { return Gewaehlt; } }
            public override Color MenuItemSelectedGradientBegin { get { return Gewaehlt; } }
            public override Color MenuItemSelectedGradientEnd { get { return Gewaehlt; } }
            public override Color SeparatorDark { get { return Aussehen.Linie; } }
            public override Color SeparatorLight { get { return Aussehen.Karte; } }
            public override Color CheckBackground { get { return Aussehen.Karte; } }
            public override Color CheckSelectedBackground { get { return Gewaehlt; } }
            public override Color CheckPressedBackground { get { return Gewaehlt; } }
        }
    }
}
