/*
 * Three WinForms controls that set the dark colours, the flat style and, for the two buttons, a
 * hand cursor in their constructors. Only the combo box paints its own list items.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Dark combo box. The list items are drawn here, so the chosen one shows in the glow colour
    /// and ItemHeight takes effect.
    /// </summary>
    internal sealed class Auswahl : ComboBox
    {
        public Auswahl()
        {
            FlatStyle = FlatStyle.Flat;
            // With OwnerDrawFixed, OnDrawItem is called for every item, and all items share the
            // one ItemHeight.
            DrawMode = DrawMode.OwnerDrawFixed;
            BackColor = Aussehen.Feld;
            ForeColor = Aussehen.TextHell;
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            // An index of -1 means there is no item to draw; it returns early so Items is never
            // indexed with it.
            if (e.Index < 0) return;
            bool gewaehlt = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush grund = new SolidBrush(gewaehlt ? Aussehen.GlutTief : Aussehen.Feld))
                e.Graphics.FillRectangle(grund, e.Bounds);
            // The text is indented by Dpi.X(4), and the width shrinks by the same amount, so the
            // right edge stays where it was and EndEllipsis cuts at the true edge.
            Rectangle feld = new Rectangle(e.Bounds.X + Dpi.X(4), e.Bounds.Y, e.Bounds.Width - Dpi.X(4), e.Bounds.Height);
            TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, feld,
                gewaehlt ? Color.White : Aussehen.TextHell,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
        }
    }

    // Auswahlknopf und Haken im dunklen Aussehen.
    internal sealed class Wahl : RadioButton
    {
        public Wahl()
        {
            FlatStyle = FlatStyle.Flat;
            ForeColor = Aussehen.Text;
            FlatAppearance.BorderColor = Aussehen.LinieStark;
            Cursor = Cursors.Hand;
        }
    }

    internal sealed class Haken : CheckBox
    {
        public Haken()
        {
            FlatStyle = FlatStyle.Flat;
            ForeColor = Aussehen.Text;
            FlatAppearance.BorderColor = Aussehen.LinieStark;
            Cursor = Cursors.Hand;
        }
    }
}
