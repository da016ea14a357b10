/*
 * Shows a list of Stueck pieces as a read-only RTF text with red and green marks, under a summary
 * line and above three buttons. The constructor builds the whole layout and the RTF string, and
 * OnLoad assigns that string to the box. Übernehmen and Kopieren close the form before raising
 * Uebernommen or Kopiert, while Verwerfen only closes it. Plain Enter always triggers Übernehmen,
 * whichever control has focus. Positionieren centres the form on the screen of a given window and
 * uses the form's final size.
 */
using System;
using System.Windows.Forms;

namespace Textkorrektur {
    internal sealed class VorschauFenster : Form {
        /// <summary>
        /// This is false whenever Programm.OhneFokus is set, and ShowWithoutActivation reads it, so
        /// the window can appear without taking focus.
        /// </summary>
        private readonly bool aktivieren;
        public event EventHandler Uebernommen;
        public event EventHandler Kopiert;
        private readonly RichTextBox ansicht = new RichTextBox();
        /// <summary>
        /// These are internal fields, so code outside the form can reach the buttons directly.
        /// </summary>
        internal readonly Button Uebernehmen = new Knopf(KnopfArt.Glut), Kopieren = new Knopf(KnopfArt.Rand), Verwerfen = new Knopf(KnopfArt.Still);
        /// <summary>
        /// This is built once in the constructor and applied in OnLoad.
        /// </summary>
        private readonly string rtf;

        public VorschauFenster(System.Collections.Generic.List<Stueck> stuecke, int anzahl, string grund, bool aktivieren, bool uebersetzung = false) {
            this.aktivieren = aktivieren && !Programm.OhneFokus;

            Text = "Korrektur" + (uebersetzung ? " – Übersetzung" : " – Vorschau");
            Icon = Symbol.Fenster;
            Font = Aussehen.Schrift;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            MinimizeBox = false;
            KeyPreview = true;
            BackColor = Aussehen.Karte;
            ForeColor = Aussehen.Text;
            ClientSize = new System.Drawing.Size(Dpi.X(640), Dpi.X(360));
            MinimumSize = new System.Drawing.Size(Dpi.X(420), Dpi.X(260));

            ansicht.Dock = DockStyle.Fill;
            ansicht.BorderStyle = BorderStyle.None;
            ansicht.BackColor = Aussehen.Karte;
            ansicht.ForeColor = Aussehen.Text;
            ansicht.DetectUrls = false;
            ansicht.ScrollBars = RichTextBoxScrollBars.Vertical;
            Bausteine.DunkleLeisten(ansicht);
            // At 10.5 points Rotstift writes \fs21, because RTF counts font size in half points.
            rtf = Rotstift(stuecke, 10.5f);

            Panel mitte = new Panel {
                Dock = DockStyle.Fill,
                BackColor = Aussehen.Karte,
                Padding = new Padding(Dpi.X(16), Dpi.X(12), Dpi.X(8), Dpi.X(8))
            };
            mitte.Controls.Add(ansicht);

            Label grundZeile = new Label {
                Dock = DockStyle.Top,
                AutoSize = false,
                UseMnemonic = false,
                Padding = new Padding(Dpi.X(16), 0, Dpi.X(16), 0),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = grund != null ? Aussehen.Warnung : Aussehen.Text,
                BackColor = grund != null ? Aussehen.HinweisFlaeche : Aussehen.Grund,
                Text = grund ?? (uebersetzung
                    ? "Übersetzung. „Übernehmen“ setzt sie an die Stelle der Markierung."
                    : (anzahl == 1 ? "1 Korrektur." : anzahl + " Korrekturen.")
                        + " „Übernehmen“ setzt den korrigierten Text an die Stelle der Markierung.")
            };
            // The width is the client width minus the 16 + 16 scaled side padding, and 20 is added
            // for vertical room. For example, a text that wraps to two 17-pixel lines gives 34 +
            // 20 = 54.
            grundZeile.Height = TextRenderer.MeasureText(
                grundZeile.Text, Font,
                new System.Drawing.Size(ClientSize.Width - Dpi.X(32), int.MaxValue),
                TextFormatFlags.WordBreak
            ).Height + Dpi.X(20);

            Panel unten = new Panel { Dock = DockStyle.Bottom, Height = Dpi.X(54), BackColor = Aussehen.Grund };
            unten.Paint += Bausteine.LinieOben;

            FlowLayoutPanel knoepfe = new FlowLayoutPanel {
                Dock = DockStyle.Right,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, Dpi.X(12), Dpi.X(12), 0)
            };
            Beschriften(Verwerfen, "Verwerfen");
            Beschriften(Kopieren, "Kopieren");
            Beschriften(Uebernehmen, "Übernehmen");
            // The flow runs right to left, so Verwerfen, added first, sits at the far right and
            // Übernehmen at the left.
            knoepfe.Controls.AddRange(new Control[] { Verwerfen, Kopieren, Uebernehmen });

            Label schluessel = new Label {
                Dock = DockStyle.Fill,
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                ForeColor = Aussehen.Grau,
                Padding = new Padding(Dpi.X(14), 0, 0, 0),
                Text = uebersetzung ? "" : "rot: entfällt   ·   grün: neu"
            };

            unten.Controls.Add(schluessel);
            unten.Controls.Add(knoepfe);

            // Docked controls added later claim their edge first, so grundZeile and unten take the
            // top and bottom before mitte fills what remains.
            Controls.Add(mitte);
            Controls.Add(unten);
            Controls.Add(grundZeile);

            AcceptButton = Uebernehmen;
            CancelButton = Verwerfen;
            ActiveControl = Uebernehmen;

            // The form closes before the event is raised, so handlers run after the window is
            // gone.
            Uebernehmen.Click += (s, e) => { Close(); Melden(Uebernommen); };
            Kopieren.Click += (s, e) => { Close(); Melden(Kopiert); };
            Verwerfen.Click += (s, e) => Close();
        }

        /// <summary>
        /// When this returns true, Show displays the form without activating it.
        /// </summary>
        protected override bool ShowWithoutActivation {
            get { return !aktivieren; }
        }

        /// <summary>
        /// DunklerRahmen needs Handle, so it runs here, once the native window exists.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            Bausteine.DunklerRahmen(Handle);
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            // The box receives the RTF only at load time and becomes read-only after it is filled.
            ansicht.Rtf = rtf;
            ansicht.ReadOnly = true;
        }

        /// <summary>
        /// KeyPreview lets the form see Enter where the focused control takes it as input.
        /// Suppressing the key keeps that control from also acting on it.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e) {
            // Only Enter with no modifier is caught, so Shift+Enter and Ctrl+Enter still reach the
            // control.
            if (e.KeyCode == Keys.Return && e.Modifiers == 0) {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Uebernehmen.PerformClick();
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Elsewhere Enter comes here before any key event, and the form would click a focused
        /// Kopieren or Verwerfen button with it, so Enter means Übernehmen here too.
        /// </summary>
        protected override bool ProcessDialogKey(Keys keyData) {
            // The comparison is exact, so Enter with any modifier falls through to the base
            // handling.
            if (keyData == Keys.Return) {
                Uebernehmen.PerformClick();
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }

        /// <summary>
        /// This falls back to the primary screen when ziel is no longer a window. For example, on a
        /// 1920×1040 working area at 0,0, a 640×400 form lands at 640,320.
        /// </summary>
        public void Positionieren(IntPtr ziel) {
            System.Drawing.Rectangle a = Tastatur.IsWindow(ziel)
                ? Screen.FromHandle(ziel).WorkingArea
                : Screen.PrimaryScreen.WorkingArea;
            Location = new System.Drawing.Point(a.Left + (a.Width - Width) / 2, a.Top + (a.Height - Height) / 2);
        }

        /// <summary>
        /// Nothing happens when no handler is attached.
        /// </summary>
        private void Melden(EventHandler h) {
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>
        /// Every button gets the same scaled 118×32 size and an 8-pixel left gap, and mnemonics are
        /// off so an &amp; in the label stays literal.
        /// </summary>
        private static void Beschriften(Button b, string text) {
            b.Text = text;
            b.UseMnemonic = false;
            b.Size = new System.Drawing.Size(Dpi.X(118), Dpi.X(32));
            b.Margin = new Padding(Dpi.X(8), 0, 0, 0);
        }

        /// <summary>Das Rot-Grün als RTF-Dokument.</summary>
        internal static string Rotstift(System.Collections.Generic.List<Stueck> stuecke, float punkte) {
            System.Text.StringBuilder r = new System.Text.StringBuilder();
            r.Append("{\\rtf1\\ansi\\ansicpg1252\\deff0{\\fonttbl{\\f0\\fnil ").Append(Aussehen.Schrift.FontFamily.Name).Append(";}}");
            r.Append("{\\colortbl ;");
            foreach (System.Drawing.Color c in new System.Drawing.Color[] {
                Aussehen.Text, Aussehen.WegText, Aussehen.WegGrund, Aussehen.NeuText, Aussehen.NeuGrund
            })
                r.Append("\\red").Append(c.R).Append("\\green").Append(c.G).Append("\\blue").Append(c.B).Append(';');
            r.Append("}");
            r.Append("\\f0\\fs").Append((int)Math.Round(punkte * 2)).Append("\\sl276\\slmult1\\cf1 ");
            foreach (Stueck s in stuecke) {
                // Every piece resets colour, highlight and strike, so formatting from the previous
                // piece never carries over.
                if (s.Art == StueckArt.Weg) r.Append("\\cf2\\highlight3\\strike ");
                else if (s.Art == StueckArt.Neu) r.Append("\\cf4\\highlight5\\strike0 ");
                else r.Append("\\cf1\\highlight0\\strike0 ");
                Maskieren(r, s.Text);
            }
            r.Append('}');
            return r.ToString();
        }

        private static void Maskieren(System.Text.StringBuilder r, string t) {
            for (int i = 0; i < t.Length; i++) {
                char c = t[i];
                if (c == '\r') {
                    if (i + 1 < t.Length && t[i + 1] == '\n') i++;
                    r.Append("\\par ");
                } else if (c == '\n') r.Append("\\par ");
                else if (c == '\t') r.Append("\\tab ");
                else if (c == '\\' || c == '{' || c == '}') r.Append('\\').Append(c);
                else if (c >= 32 && c < 128) r.Append(c);
                else if (c < 32) r.Append(' ');
                else r.Append("\\u").Append((short)c).Append('?');
            }
        }
    }
}
