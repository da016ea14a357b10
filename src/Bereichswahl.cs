/*
 * Lets the user drag out a rectangle on a screenshot shown in a borderless, topmost window that
 * covers the given bounds. The constructor keeps the original image and builds a darkened copy for
 * the background. Mouse down starts a drag, and each move recomputes the rectangle, clipped to the
 * image. Neu repaints only the old and new areas, and OnPaint draws the undimmed original back
 * inside the rectangle with a border. Mouse up applies one last move, then closes with OK only if
 * the rectangle has an area.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Full-screen overlay over a screenshot. The user drags a rectangle; releasing the mouse over a
    /// non-empty one closes with OK and Auswahl in the screenshot's coordinates. Esc cancels.
    /// </summary>
    internal sealed class Bereichswahl : Form
    {
        private readonly Bitmap bild;
        /// <summary>
        /// This form creates dunkel and disposes it in Dispose; bild comes from the caller and is
        /// never disposed here.
        /// </summary>
        private readonly Bitmap dunkel;
        private Point anfang;
        private bool zieht;
        private Rectangle rahmen;

        public Rectangle Auswahl { get; private set; }

        public Bereichswahl(Bitmap bild, Rectangle alles)
        {
            this.bild = bild;
            // Außerhalb der Auswahl liegt der Bildschirm leicht abgedunkelt.
            dunkel = new Bitmap(bild);
            using (Graphics g = Graphics.FromImage(dunkel))
            using (SolidBrush schatten = new SolidBrush(Color.FromArgb(110, Aussehen.Grund)))
                g.FillRectangle(schatten, 0, 0, dunkel.Width, dunkel.Height);

            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            Bounds = alles;
            TopMost = true;
            ShowInTaskbar = false;
            Cursor = Cursors.Cross;
            DoubleBuffered = true;
            BackColor = Aussehen.Grund;
            BackgroundImage = dunkel;
            // ImageLayout.None draws the background unscaled from the client's top-left, so a
            // client point is used directly as a pixel of bild.
            BackgroundImageLayout = ImageLayout.None;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left) return;
            anfang = e.Location;
            zieht = true;
            Neu(Rectangle.Empty);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (!zieht) return;
            // Auf das Bild begrenzt, denn Steuerung schneidet genau diesen Teil heraus.
            Rectangle r = Rectangle.FromLTRB(Math.Min(anfang.X, e.X), Math.Min(anfang.Y, e.Y),
                Math.Max(anfang.X, e.X), Math.Max(anfang.Y, e.Y));
            // Example: anfang (50,40) and the mouse at (10,70) give the rectangle LTRB
            // 10,40,50,70, which is 40×30. A drag past the image edge is cut at that edge, and a
            // rectangle entirely outside the image becomes empty.
            Neu(Rectangle.Intersect(r, new Rectangle(Point.Empty, bild.Size)));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (!zieht || e.Button != MouseButtons.Left) return;
            // The release point is applied once more, so a click without movement leaves a
            // zero-size rahmen and the form stays open.
            OnMouseMove(e);
            zieht = false;
            if (rahmen.Width > 0 && rahmen.Height > 0)
            {
                Auswahl = rahmen;
                DialogResult = DialogResult.OK;
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (rahmen.Width <= 0 || rahmen.Height <= 0) return;
            e.Graphics.DrawImage(bild, rahmen, rahmen, GraphicsUnit.Pixel);
            // Width and height minus one keep the border inside rahmen, so it stays within the
            // area Neu invalidated.
            using (Pen stift = new Pen(Aussehen.Glut))
                e.Graphics.DrawRectangle(stift, rahmen.X, rahmen.Y, rahmen.Width - 1, rahmen.Height - 1);
        }

        // Zeichnet nur den alten und den neuen Rahmen neu.
        private void Neu(Rectangle r)
        {
            // The old area is invalidated before rahmen changes, so the region that was brightened
            // before is repainted dark.
            Invalidate(rahmen);
            rahmen = r;
            Invalidate(rahmen);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing) dunkel.Dispose();
        }
    }
}
