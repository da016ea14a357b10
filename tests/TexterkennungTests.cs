using System.Drawing;
using System.Drawing.Text;
using Xunit;

namespace Textkorrektur.Tests
{
    public class TexterkennungTests
    {
        [Fact]
        public async System.Threading.Tasks.Task LiestGezeichneteWoerter()
        {
            using (Bitmap bild = new Bitmap(560, 140))
            {
                using (Graphics g = Graphics.FromImage(bild))
                using (Font schrift = new Font(FontFamily.GenericSansSerif, 26f))
                {
                    g.Clear(Color.White);
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    g.DrawString("Heute ist Montag", schrift, Brushes.Black, 20, 15);
                    g.DrawString("Korrektur liest", schrift, Brushes.Black, 20, 75);
                }
                string text = await Texterkennung.Lesen(bild);
                Assert.Equal(new[] { "Heute ist Montag", "Korrektur liest" }, text.Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.None));
            }
        }
    }
}
