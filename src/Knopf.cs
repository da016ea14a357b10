using System.Drawing;
using System.Windows.Forms;

namespace Textkorrektur
{
    /// <summary>
    /// Flat button of the dark theme. Glut is filled in the glow colours and marks the main
    /// action, Rand is outlined and Still has no frame at all.
    /// </summary>
    internal sealed class Knopf : Button
    {
        public Knopf(KnopfArt art)
        {
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Font = Aussehen.Knopf;
            Cursor = Cursors.Hand;
            FlatAppearance.MouseOverBackColor = Aussehen.Feld;
            FlatAppearance.MouseDownBackColor = Aussehen.Linie;
            if (art == KnopfArt.Glut)
            {
                BackColor = Aussehen.Glut;
                ForeColor = Color.White;
                FlatAppearance.BorderColor = Aussehen.GlutHell;
                FlatAppearance.MouseOverBackColor = Aussehen.GlutHell;
                FlatAppearance.MouseDownBackColor = Aussehen.GlutTief;
            }
            else
            {
                // Durchsichtig: der Knopf liegt auf der Farbe seiner Leiste.
                BackColor = Color.Transparent;
                ForeColor = art == KnopfArt.Rand ? Aussehen.TextHell : Aussehen.Text;
                FlatAppearance.BorderColor = Aussehen.LinieStark;
                if (art == KnopfArt.Still) FlatAppearance.BorderSize = 0;
            }
        }
    }
}
