/*
 * Builds the settings dialog for choosing the AI provider, its key, address and model, three
 * hotkeys, the target language, the correction flow, autostart and the correction rules. Edits for
 * each provider live in Entwurf drafts keyed by the provider's Kennung. Switching providers runs
 * AnbieterZeigen, which saves the visible fields into the old draft and loads the new one.
 * "Verbindung testen" and "Modelle laden" call Dienst asynchronously with the unsaved draft
 * values; closing the window cancels them, and their results are dropped if the provider changed
 * meanwhile. Only Uebernehmen validates everything, writes all drafts and other values into
 * Einstellungen, saves, updates autostart and closes with OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;

namespace Textkorrektur
{
    // Einstellungen: Anbieter, Schlüssel, Modell, Tasten und die Regeln.
    // Jeder Anbieter behält, was man zuvor eingetragen hat; erst „Speichern“ schreibt.
    internal sealed class EinstellungenFenster : Form
    {
        /// <summary>
        /// Fixed sample sentence sent through a full correction call by VerbindungTesten; the
        /// success message shows it next to the returned Kern so the user can see the change.
        /// </summary>
        private const string TestText = "Das ist ein Tset, ob alles klapt.";
        /// <summary>
        /// Returned by Vorbereiten when Einstellungen.AdresseErlaubt rejects the resolved address;
        /// Uebernehmen shows it under the address field.
        /// </summary>
        private const string AdresseRegel =
            "Bitte eine Adresse mit https:// eintragen – unverschlüsselt (http) nur "
            + "zu diesem PC (localhost oder 127.0.0.1 mit Port).";

        /// <summary>
        /// The settings object: read by the constructor and EntwurfVon, and written only in
        /// Uebernehmen.
        /// </summary>
        private readonly Einstellungen einst;
        /// <summary>
        /// Gets six ints, the vk/mod pairs of the check, OCR and translate keys in that order; 0
        /// means all can be used, 1 points at the check key, 2 at the OCR key and any other value
        /// at the translate key.
        /// </summary>
        private readonly Func<int[], int> tastenProbieren;
        /// <summary>
        /// Single-column table; the helper methods append to it in call order, so the constructor's
        /// order is the top-to-bottom order on screen.
        /// </summary>
        private readonly TableLayoutPanel raster = new TableLayoutPanel();
        /// <summary>
        /// Provider currently shown; null only until the first AnbieterZeigen, which the
        /// constructor guarantees before anything reads it.
        /// </summary>
        private KiAnbieter aktuell;
        /// <summary>
        /// Header, frame and link references are kept so AnbieterZeigen can show, hide and relabel
        /// them for each provider.
        /// </summary>
        private readonly Ueberzeile schluesselKopf;
        private readonly Ueberzeile adresseKopf;
        private readonly Feldrahmen schluesselRahmen;
        private readonly Feldrahmen adresseRahmen;
        private readonly LinkLabel anlegen;
        private readonly LinkLabel modelleLaden;

        // Was im Fenster an Zugängen steht – nur „Speichern“ trägt es in die Einstellungen.
        private readonly Dictionary<string, Entwurf> entwuerfe = new Dictionary<string, Entwurf>();

        /// <summary>
        /// Non-null only while a request is awaited; OnFormClosed cancels it, and the method's
        /// finally block disposes it and sets it back to null.
        /// </summary>
        private CancellationTokenSource testAbbruch;
        private CancellationTokenSource listeAbbruch;

        /// <summary>
        /// Items are added in the order of KiAnbieter.Alle, so SelectedIndex doubles as an index
        /// into that array.
        /// </summary>
        internal readonly ComboBox Anbieterwahl = new Auswahl();
        internal readonly TextBox Schluessel = new TextBox();
        private readonly Label schluesselHinweis = new Label();
        internal readonly TextBox AdresseFeld = new TextBox();
        private readonly Label adresseHinweis = new Label();
        internal readonly TastenFeld Taste = new TastenFeld();
        private readonly Label tasteHinweis = new Label();
        internal readonly TastenFeld TasteOcr = new TastenFeld();
        private readonly Label ocrHinweis = new Label();
        internal readonly TastenFeld TasteUe = new TastenFeld();
        private readonly Label ueHinweis = new Label();
        internal readonly ComboBox Zielsprache = new Auswahl();
        internal readonly RadioButton Direkt = new Wahl();
        internal readonly RadioButton Vorschau = new Wahl();
        internal readonly CheckBox Autostart = new Haken();
        internal readonly ComboBox Modell = new Auswahl();
        private readonly Label modellHinweis = new Label();
        internal readonly TextBox Regeln = new TextBox();
        private readonly Label datenschutz = new Label();
        internal readonly Label TestErgebnis = new Label();
        internal readonly Button Testen = new Knopf(KnopfArt.Rand);
        internal readonly Button Speichern = new Knopf(KnopfArt.Glut);
        private readonly Button abbrechen = new Knopf(KnopfArt.Still);

        /// <summary>
        /// Offered in the drop-down; because the box is DropDown rather than DropDownList, any
        /// typed language is accepted as well.
        /// </summary>
        private static readonly string[] Zielsprachen = {
            "Automatisch: Deutsch ↔ Englisch",
            "Englisch",
            "Deutsch",
            "Französisch",
            "Spanisch",
            "Italienisch",
            "Niederländisch",
            "Polnisch",
            "Türkisch",
            "Russisch",
            "Ukrainisch",
            "Japanisch",
            "Chinesisch",
        };
        /// <summary>
        /// Must equal the first entry of Zielsprachen: the constructor shows it when no language is
        /// stored, and Uebernehmen stores null when it is selected.
        /// </summary>
        private const string ZielAutomatisch = "Automatisch: Deutsch ↔ Englisch";

        public EinstellungenFenster(Einstellungen einst, Func<int[], int> tastenProbieren)
        {
            this.einst = einst;
            this.tastenProbieren = tastenProbieren;
            Text = "Korrektur – Einstellungen";
            Icon = Symbol.Fenster;
            Font = Aussehen.Schrift;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = true;
            BackColor = Aussehen.Flaeche;
            ForeColor = Aussehen.Text;
            // Passt auch auf kleine Bildschirme.
            ClientSize = new Size(Dpi.X(560),
                Math.Min(Dpi.X(800), Screen.PrimaryScreen.WorkingArea.Height - Dpi.X(40)));
            MinimumSize = new Size(Dpi.X(480), Dpi.X(360));

            // Die Bühne: die Angaben, von oben her wachsend.
            Panel bühne = new Panel();
            bühne.Dock = DockStyle.Fill;
            bühne.AutoScroll = true;
            Bausteine.DunkleLeisten(bühne);
            bühne.Padding = new Padding(Dpi.X(22), Dpi.X(10), Dpi.X(22), Dpi.X(10));
            // Docked to the top with GrowAndShrink so the table takes its content height and the
            // AutoScroll panel scrolls when that is taller than the window.
            raster.Dock = DockStyle.Top;
            raster.AutoSize = true;
            raster.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            raster.ColumnCount = 1;
            raster.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bühne.Controls.Add(raster);

            Ueberschrift("KI-Anbieter");
            Anbieterwahl.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var a in KiAnbieter.Alle)
            {
                Anbieterwahl.Items.Add(a.Name);
            }

            Anbieterwahl.Width = Dpi.X(260);
            Anbieterwahl.ItemHeight = Dpi.X(21);
            Zeile(Anbieterwahl, 2);

            // The key, address and model rows are created once for every provider; AnbieterZeigen
            // only changes their visibility and text.
            schluesselKopf = Ueberschrift("API-Schlüssel");
            Schluessel.UseSystemPasswordChar = true;
            schluesselRahmen = new Feldrahmen(Schluessel);
            Breit(schluesselRahmen);
            Hinweistext(schluesselHinweis, Aussehen.Grau);
            // Anonymous delegate reads aktuell at click time, so the link always opens the page of
            // the provider then shown.
            anlegen = Verweis("Schlüssel anlegen …", delegate
            {
                if (aktuell.SchluesselSeite != null)
                {
                    Oeffnen(aktuell.SchluesselSeite);
                }
            });

            Zeile(anlegen, 2);

            adresseKopf = Ueberschrift("Adresse");
            adresseRahmen = new Feldrahmen(AdresseFeld);
            Breit(adresseRahmen);
            Hinweistext(adresseHinweis, Aussehen.Grau);

            Ueberschrift("Taste zum Prüfen");
            // Loads the stored check key; the last argument is the default the "… nehmen" link
            // offers.
            Tastenzeile(Taste, einst.TasteVk, einst.TasteMod, Tastatur.F7);
            Hinweistext(tasteHinweis, Aussehen.Grau);

            Ueberschrift("Übersetzen");
            // The translate key's default is F9 with Umschalt as modifier.
            Tastenzeile(TasteUe, einst.TasteUeVk, einst.TasteUeMod, Tastatur.F9, Tastatur.Umschalt);
            Hinweistext(ueHinweis, Aussehen.Grau);

            Zielsprache.DropDownStyle = ComboBoxStyle.DropDown;
            Zielsprache.Items.AddRange(Zielsprachen);
            // An empty or whitespace stored language shows the automatic entry.
            Zielsprache.Text = string.IsNullOrWhiteSpace(einst.Zielsprache)
                ? ZielAutomatisch : einst.Zielsprache;
            Zielsprache.Width = Dpi.X(260);
            Zielsprache.ItemHeight = Dpi.X(21);
            Zielsprache.Margin = Padding.Empty;
            Label ziel = new Label();
            ziel.Text = "Zielsprache";
            ziel.AutoSize = true;
            // Centers the label on the combo box: for a box 23 high and a label 15 high the top
            // margin is 4; Math.Max keeps it from going negative.
            ziel.Margin = new Padding(0, Math.Max(0, (Zielsprache.Height - ziel.PreferredHeight) / 2), Dpi.X(12), 0);
            FlowLayoutPanel zielzeile = new FlowLayoutPanel();
            zielzeile.AutoSize = true;
            zielzeile.WrapContents = false;
            zielzeile.Margin = new Padding(0, Dpi.X(8), 0, Dpi.X(2));
            zielzeile.Controls.Add(ziel);
            zielzeile.Controls.Add(Zielsprache);
            raster.Controls.Add(zielzeile);

            Ueberschrift("Taste für Texterkennung (OCR)");
            Tastenzeile(TasteOcr, einst.TasteOcrVk, einst.TasteOcrMod, Tastatur.F8);
            Hinweistext(ocrHinweis, Aussehen.Grau);
            // Called once after all three key rows have their loaded values, so every hint matches
            // them; afterwards Geaendert and the default links trigger it.
            TasteMelden();

            Ueberschrift("Ablauf");
            Direkt.Text = "Korrektur gleich einsetzen (rückgängig mit Strg+Z)";
            Vorschau.Text = "Erst eine Vorschau mit den Änderungen zeigen";
            Direkt.Checked = !einst.Vorschau;
            Vorschau.Checked = einst.Vorschau;
            Autostart.Text = "Mit Windows starten";
            // With EigenerOrdner the box is unchecked and disabled, and Uebernehmen then leaves
            // autostart alone.
            Autostart.Checked = !einst.EigenerOrdner && Textkorrektur.Autostart.Eingetragen();
            Autostart.Enabled = !einst.EigenerOrdner;
            foreach (ButtonBase k in new ButtonBase[] { Direkt, Vorschau, Autostart })
            {
                k.AutoSize = true;
                k.UseMnemonic = false;
                Zeile(k, 2);
            }

            Autostart.Margin = new Padding(0, Dpi.X(8), 0, 0);

            Ueberschrift("Modell");
            Modell.DropDownStyle = ComboBoxStyle.DropDown;
            Modell.Width = Dpi.X(260);
            Modell.ItemHeight = Dpi.X(21);
            Modell.Margin = new Padding(0, 0, Dpi.X(12), 0);
            modelleLaden = Verweis("Modelle laden", delegate { ModelleLaden(); });
            // Same centering as the target-language label, here for the link next to the model
            // box.
            modelleLaden.Margin = new Padding(0, Math.Max(0, (Modell.Height - modelleLaden.PreferredHeight) / 2), 0, 0);
            FlowLayoutPanel zeile = new FlowLayoutPanel();
            zeile.AutoSize = true;
            zeile.WrapContents = false;
            zeile.Margin = new Padding(0, Dpi.X(2), 0, Dpi.X(2));
            zeile.Controls.Add(Modell);
            zeile.Controls.Add(modelleLaden);
            raster.Controls.Add(zeile);
            Hinweistext(modellHinweis, Aussehen.Grau);

            Ueberschrift("Regeln für die Prüfung");
            Regeln.Multiline = true;
            Regeln.ScrollBars = ScrollBars.Vertical;
            Regeln.AcceptsReturn = true;
            // Stored rules fall back to Logik.StandardRegeln; \n becomes \r\n because a multi-line
            // TextBox only breaks lines on CRLF.
            Regeln.Text = (string.IsNullOrWhiteSpace(einst.Regeln) ? Logik.StandardRegeln : einst.Regeln).Replace("\n", "\r\n");
            Bausteine.DunkleLeisten(Regeln);
            Feldrahmen rahmen = new Feldrahmen(Regeln);
            // Fixed height so the multi-line box gets room while the table autosizes around it.
            rahmen.Height = Dpi.X(130);
            Breit(rahmen);

            FlowLayoutPanel vorlagen = new FlowLayoutPanel();
            vorlagen.AutoSize = true;
            vorlagen.WrapContents = false;
            vorlagen.Margin = new Padding(0, Dpi.X(2), 0, Dpi.X(2));
            // Both preset links replace the whole rules text; nothing is stored until Speichern.
            LinkLabel ganze = Verweis("Vorgabe: korrigieren und verbessern",
                delegate { Regeln.Text = Logik.StandardRegeln.Replace("\n", "\r\n"); });
            LinkLabel nurFehler = Verweis("Nur Fehler korrigieren",
                delegate { Regeln.Text = Logik.NurKorrigieren.Replace("\n", "\r\n"); });
            ganze.Margin = new Padding(0, 0, Dpi.X(16), 0);
            nurFehler.Margin = Padding.Empty;
            vorlagen.Controls.Add(ganze);
            vorlagen.Controls.Add(nurFehler);
            raster.Controls.Add(vorlagen);

            // Text is set per provider in AnbieterZeigen; here only colour and placement are
            // fixed.
            Hinweistext(datenschutz, Aussehen.Warnung);
            datenschutz.Margin = new Padding(0, Dpi.X(14), 0, 0);

            // Knöpfe unten, mit einer Linie oben.
            TableLayoutPanel knoepfe = new TableLayoutPanel();
            knoepfe.Dock = DockStyle.Bottom;
            knoepfe.AutoSize = true;
            knoepfe.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            knoepfe.BackColor = Aussehen.Grund;
            knoepfe.Paint += Bausteine.LinieOben;
            knoepfe.Padding = new Padding(Dpi.X(18), Dpi.X(12), Dpi.X(18), Dpi.X(14));
            // Column 0 holds Testen, column 1 takes the 100 % spare width and pushes columns 2 and
            // 3 (Speichern, Abbrechen) to the right edge.
            knoepfe.ColumnCount = 4;
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            knoepfe.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            TestErgebnis.AutoSize = true;
            TestErgebnis.UseMnemonic = false;
            TestErgebnis.MaximumSize = new Size(Dpi.X(500), 0);
            TestErgebnis.Margin = new Padding(Dpi.X(2), 0, 0, Dpi.X(8));
            TestErgebnis.Visible = false;
            // The test result sits in row 0 across all four columns, hidden until TestMelden shows
            // it.
            knoepfe.Controls.Add(TestErgebnis, 0, 0);
            knoepfe.SetColumnSpan(TestErgebnis, 4);

            Beschriften(Testen, "Verbindung testen", Dpi.X(170));
            Beschriften(Speichern, "Speichern", Dpi.X(112));
            Beschriften(abbrechen, "Abbrechen", Dpi.X(112));
            Testen.Margin = new Padding(0);
            Speichern.Margin = new Padding(0, 0, Dpi.X(8), 0);
            abbrechen.Margin = new Padding(0);
            knoepfe.Controls.Add(Testen, 0, 1);
            knoepfe.Controls.Add(Speichern, 2, 1);
            knoepfe.Controls.Add(abbrechen, 3, 1);

            // The fill panel is added first: WinForms docks controls from the last added to the
            // first, so the fill area gets what remains after the docked controls added
            // afterwards.
            Controls.Add(bühne);
            Controls.Add(knoepfe);
            Controls.Add(new Kopfband("Einstellungen", "Korrektur"));

            // Enter triggers Speichern and Esc triggers Abbrechen.
            AcceptButton = Speichern;
            CancelButton = abbrechen;
            Testen.Click += delegate { VerbindungTesten(); };
            Speichern.Click += delegate { Uebernehmen(); };
            abbrechen.Click += delegate { Close(); };
            // Subscribed before SelectedIndex is set so the assignment below already runs
            // AnbieterZeigen.
            Anbieterwahl.SelectedIndexChanged += delegate { AnbieterZeigen(); };
            // Array.IndexOf gives -1 when the stored provider is not in KiAnbieter.Alle; Math.Max
            // then selects the first provider.
            Anbieterwahl.SelectedIndex = Math.Max(0, Array.IndexOf(KiAnbieter.Alle, einst.Ki));
            // Covers the case where the assignment above did not raise SelectedIndexChanged, so
            // aktuell is set before the next line reads it.
            if (aktuell == null)
            {
                AnbieterZeigen();
            }

            // Focus starts in the key field only when the provider needs a key and none is stored;
            // otherwise on the check key.
            if (aktuell.SchluesselNoetig && !einst.HatSchluessel())
            {
                ActiveControl = Schluessel;
            }
            else
            {
                ActiveControl = Taste;
            }
        }

        /// <summary>
        /// Whether the window takes focus when shown follows Programm.OhneFokus.
        /// </summary>
        protected override bool ShowWithoutActivation
        {
            get { return Programm.OhneFokus; }
        }

        // Dunkler Fensterrahmen, sobald es ein Handle gibt.
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Bausteine.DunklerRahmen(Handle);
        }

        /// <summary>
        /// Cancelling makes a pending await end in OperationCanceledException, which both async
        /// methods catch silently; their finally blocks dispose the sources.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (testAbbruch != null) { testAbbruch.Cancel(); }
            if (listeAbbruch != null) { listeAbbruch.Cancel(); }
            base.OnFormClosed(e);
        }

        // Eine Gruppenüberschrift der Oberfläche.
        private Ueberzeile Ueberschrift(string text)
        {
            Ueberzeile ueberschrift = new Ueberzeile(text);
            // The first row gets a top margin of 8 instead of 20 so the page does not start with a
            // large gap.
            ueberschrift.Margin = new Padding(0, raster.Controls.Count == 0 ? Dpi.X(8) : Dpi.X(20), 0, Dpi.X(7));
            raster.Controls.Add(ueberschrift);
            return ueberschrift;
        }

        // Ein Tastenfeld samt „Standard nehmen“-Verweis in einer Zeile.
        private void Tastenzeile(TastenFeld feld, int vk, int mod, int vorgabeVk, int vorgabeMod = 0)
        {
            feld.Setzen(vk, mod);
            feld.Geaendert += delegate { TasteMelden(); };
            Feldrahmen rahmen = new Feldrahmen(feld);
            rahmen.Width = Dpi.X(220);
            rahmen.Margin = new Padding(0, 0, Dpi.X(12), 0);
            FlowLayoutPanel zeile = new FlowLayoutPanel();
            zeile.AutoSize = true;
            zeile.WrapContents = false;
            zeile.Margin = new Padding(0, Dpi.X(2), 0, 0);
            // Link label uses Tastatur.Name, so it shows the key as the user would press it, e.g.
            // the F9 plus Umschalt default of the translate row.
            LinkLabel vorgabe = Verweis(Tastatur.Name(vorgabeVk, vorgabeMod) + " nehmen",
                delegate { feld.Setzen(vorgabeVk, vorgabeMod); TasteMelden(); });
            vorgabe.Margin = new Padding(0, (rahmen.Height - vorgabe.PreferredHeight) / 2, 0, 0);
            zeile.Controls.Add(rahmen);
            zeile.Controls.Add(vorgabe);
            raster.Controls.Add(zeile);
        }

        /// <summary>
        /// Anchoring left and right stretches the control to the table column's full width.
        /// </summary>
        private void Breit(Control c)
        {
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            c.Margin = new Padding(0, Dpi.X(2), 0, Dpi.X(2));
            raster.Controls.Add(c);
        }

        /// <summary>
        /// oben is given unscaled and converted with Dpi.X.
        /// </summary>
        private void Zeile(Control c, int oben)
        {
            c.Margin = new Padding(0, Dpi.X(oben), 0, Dpi.X(2));
            raster.Controls.Add(c);
        }

        // Kleiner Hinweistext – umbricht, statt abgeschnitten zu werden.
        private void Hinweistext(Label l, Color farbe)
        {
            l.AutoSize = true;
            l.UseMnemonic = false;
            l.ForeColor = farbe;
            // Die Umbruchbreite folgt dem Fenster – Bühne, Rand und Abstand ziehen ab.
            int inhalt = ClientSize.Width - Dpi.X(64);
            l.MaximumSize = new Size(inhalt, 0);
            l.Margin = new Padding(0, Dpi.X(3), 0, Dpi.X(2));
            raster.Controls.Add(l);
        }

        private static void Melden(Label l, string text, Color farbe)
        {
            l.Text = text;
            l.ForeColor = farbe;
        }

        // Ein Verweis in Glutfarbe, beim Überfahren unterstrichen.
        private static LinkLabel Verweis(string text, LinkLabelLinkClickedEventHandler klick)
        {
            LinkLabel l = new LinkLabel();
            l.Text = text;
            l.AutoSize = true;
            l.UseMnemonic = false;
            l.LinkColor = Aussehen.GlutHell;
            l.ActiveLinkColor = Aussehen.VerweisAktiv;
            l.DisabledLinkColor = Aussehen.Grau;
            l.LinkBehavior = LinkBehavior.HoverUnderline;
            l.LinkClicked += klick;
            return l;
        }

        private static void Beschriften(Button b, string text, int breite)
        {
            b.Text = text;
            b.UseMnemonic = false;
            b.Size = new Size(breite, Dpi.X(32));
        }

        /// <summary>
        /// Hands the address to the shell; a Win32Exception, for example when nothing can open it,
        /// is swallowed so the click simply does nothing.
        /// </summary>
        private static void Oeffnen(string adresse)
        {
            try { System.Diagnostics.Process.Start(adresse); }
            catch (System.ComponentModel.Win32Exception) { }
        }

        // =========================================================== Anbieter

        // Was im Fenster steht; in die Einstellungen geht es nur mit „Speichern“.
        private sealed class Entwurf
        {
            public Zugang Zugang;
            public string NeuerSchluessel = "";
            public List<string> Geladen = new List<string>();
        }

        /// <summary>
        /// Creates the draft lazily from einst.ZugangVon on first use; later calls for the same
        /// Kennung return that same draft, so edits survive switching providers.
        /// </summary>
        private Entwurf EntwurfVon(KiAnbieter ki)
        {
            Entwurf entwurf;
            if (!entwuerfe.TryGetValue(ki.Kennung, out entwurf))
            {
                entwurf = new Entwurf();
                entwurf.Zugang = einst.ZugangVon(ki.Kennung);
                entwuerfe.Add(ki.Kennung, entwurf);
            }

            return entwurf;
        }

        /// <summary>
        /// Copies the visible fields into the current draft; the address is copied only when the
        /// provider has a free address, because the field is hidden otherwise.
        /// </summary>
        private void EntwurfMerken()
        {
            Entwurf entwurf = EntwurfVon(aktuell);
            entwurf.NeuerSchluessel = Schluessel.Text.Trim();
            entwurf.Zugang.Modell = Modell.Text.Trim();
            if (aktuell.AdresseFrei)
            {
                entwurf.Zugang.ApiAdresse = AdresseFeld.Text.Trim();
            }
        }

        // Schlüssel, Adresse, Hinweise und Modellausfahrt werden neu gesetzt.
        private void AnbieterZeigen()
        {
            if (aktuell != null)
            {
                EntwurfMerken();
            }

            // Math.Max turns an index of -1 into the first provider.
            aktuell = KiAnbieter.Alle[Math.Max(0, Anbieterwahl.SelectedIndex)];
            Entwurf entwurf = EntwurfVon(aktuell);
            // The key field shows only a newly typed key, never the stored one; the hint below
            // says whether one is stored.
            Schluessel.Text = entwurf.NeuerSchluessel;
            // An empty stored address shows the provider's default address.
            AdresseFeld.Text = string.IsNullOrWhiteSpace(entwurf.Zugang.ApiAdresse)
                ? aktuell.Adresse : entwurf.Zugang.ApiAdresse;
            // Null model becomes empty text.
            ModelleZeigen(entwurf, entwurf.Zugang.Modell ?? "");

            bool schluessel = aktuell.SchluesselFeld;
            schluesselKopf.Visible = schluesselRahmen.Visible = schluesselHinweis.Visible = schluessel;
            anlegen.Visible = schluessel && aktuell.SchluesselSeite != null;
            schluesselKopf.Text = aktuell.Firma != null
                ? "API-Schlüssel von " + aktuell.Firma : "API-Schlüssel (falls verlangt)";
            anlegen.Text = "Schlüssel bei " + aktuell.Firma + " anlegen …";
            Melden(schluesselHinweis, SchluesselText(entwurf), Aussehen.Grau);
            adresseKopf.Visible = adresseRahmen.Visible = adresseHinweis.Visible = aktuell.AdresseFrei;
            Melden(adresseHinweis, aktuell.Kennung == "ollama"
                ? "Vorgabe: Ollama auf diesem PC (Port 11434). Andere Rechner nur über https."
                : "Vollständige Adresse der Chat-Schnittstelle, z. B. "
                  + "https://openrouter.ai/api/v1/chat/completions oder für LM Studio "
                  + "http://localhost:1234/v1/chat/completions.",
                Aussehen.Grau);
            Melden(modellHinweis, ModellText(), Aussehen.Grau);
            datenschutz.Text = aktuell.Ziel != null
                ? "Der markierte Text geht zur Prüfung an " + aktuell.Ziel + ". "
                  + "Kennwörter und vertrauliche Daten nicht prüfen lassen."
                : "Der markierte Text geht an Ollama unter der Adresse oben – "
                  + "mit der Vorgabe bleibt er auf diesem PC.";
            // Hides a test result that belonged to the previous provider.
            TestErgebnis.Visible = false;
        }

        // Die festen Modelle des Anbieters, dazu die geladenen; die Auswahl bleibt stehen.
        private void ModelleZeigen(Entwurf e, string gewaehlt)
        {
            Modell.Items.Clear();
            foreach (string modell in aktuell.Modelle)
            {
                Modell.Items.Add(modell);
            }

            foreach (string modell in e.Geladen)
            {
                if (!Modell.Items.Contains(modell))
                {
                    Modell.Items.Add(modell);
                }
            }

            Modell.Text = gewaehlt;
        }

        /// <summary>
        /// Three cases: key optional, key stored, or no key yet with the prefix and a
        /// provider-specific note added where they apply.
        /// </summary>
        private string SchluesselText(Entwurf e)
        {
            if (!aktuell.SchluesselNoetig)
            {
                return "Nur nötig, wenn der Dienst einen verlangt.";
            }

            // Decrypts the stored key only to see whether it is non-empty.
            if (Einstellungen.Entschluesseln(e.Zugang.SchluesselGeschuetzt).Length > 0)
            {
                return "Ein Schlüssel ist gespeichert (verschlüsselt für dieses Windows-Konto). "
                    + "Leer lassen, um ihn zu behalten.";
            }

            return "Noch kein Schlüssel gespeichert."
                + (aktuell.Praefix != null ? " Er beginnt mit „" + aktuell.Praefix + "“." : "")
                + (aktuell.Kennung == "openai"
                    ? " Ein ChatGPT-Abo gilt hier nicht: OpenAI rechnet die Schnittstelle getrennt ab."
                    : "");
        }

        /// <summary>
        /// Checked in this order: one specific provider, then the local service, then providers
        /// without fixed models, then the generic default text.
        /// </summary>
        private string ModellText()
        {
            if (ReferenceEquals(aktuell, KiAnbieter.Claude))
            {
                return "claude-haiku-4-5: schnell und günstig (Vorgabe).  "
                    + "claude-sonnet-5-5: gründlicher, etwas langsamer, doppelt so teuer.";
            }

            if (aktuell.Kennung == "ollama")
            {
                return "„Modelle laden“ zeigt, was Ollama hier hat. Neue holt "
                    + "„ollama pull <Name>“ in der Eingabeaufforderung.";
            }

            if (aktuell.Modelle.Length == 0)
            {
                return "Name des Modells beim Dienst. „Modelle laden“ fragt die Liste ab.";
            }

            return "Vorgabe: " + aktuell.StandardModell
                + ". „Modelle laden“ holt die aktuelle Liste von " + aktuell.Firma + ".";
        }

        // Im Fenster vorbereitet – gespeichert wird erst mit „Speichern“.
        private string Vorbereiten(out string schluessel, out string adresse)
        {
            Entwurf entwurf = EntwurfVon(aktuell);
            schluessel = entwurf.NeuerSchluessel.Length > 0
                ? entwurf.NeuerSchluessel
                : Einstellungen.Entschluesseln(entwurf.Zugang.SchluesselGeschuetzt);
            string roh = (entwurf.Zugang.ApiAdresse ?? "").Trim();
            adresse = aktuell.AdresseFrei || Einstellungen.AdresseErlaubt(roh)
                ? roh : aktuell.Adresse;
            // Checked first, so a missing key is reported before any address problem.
            if (aktuell.SchluesselNoetig && schluessel.Length == 0)
            {
                return "Bitte zuerst einen API-Schlüssel eintragen.";
            }

            if (!Einstellungen.AdresseErlaubt(adresse))
            {
                return AdresseRegel;
            }

            return null;
        }

        /// <summary>
        /// Falls back to the provider's StandardModell when the box is empty; Uebernehmen still
        /// checks that the result is non-empty.
        /// </summary>
        private string ModellName()
        {
            string modell = Modell.Text.Trim();
            if (modell.Length != 0)
            {
                return modell;
            }

            return aktuell.StandardModell;
        }

        /// <summary>
        /// Started from the link click; saves the draft first so Vorbereiten uses what is typed
        /// right now.
        /// </summary>
        private async void ModelleLaden()
        {
            EntwurfMerken();
            string schluessel, adresse;
            string fehler = Vorbereiten(out schluessel, out adresse);
            if (fehler != null)
            {
                Melden(modellHinweis, "✕  " + fehler, Aussehen.Fehler);
                return;
            }

            // Remembers the provider the list is requested for, because the user can switch while
            // the request runs.
            KiAnbieter stand = aktuell;
            // Laden nur im Fenster – ob gespeichert wird, entscheidet allein „Speichern“.
            modelleLaden.Enabled = false;
            Melden(modellHinweis, "Lade die Liste …", Aussehen.Grau);
            listeAbbruch = new CancellationTokenSource();
            try
            {
                List<string> modelle = await Dienst.Modelle(stand, adresse, schluessel, listeAbbruch.Token);
                // The window can have been closed and disposed during the await; then no control
                // may be touched.
                if (IsDisposed)
                {
                    return;
                }

                // Stored in the requested provider's draft even if the user switched, so switching
                // back shows the list.
                EntwurfVon(stand).Geladen = modelle;
                // Inzwischen die KI gewechselt? Diese Liste sieht niemand mehr.
                if (!ReferenceEquals(stand, aktuell))
                {
                    return;
                }

                // Passes the current text so the model already typed or chosen stays in the box.
                ModelleZeigen(EntwurfVon(stand), Modell.Text);
                // One name gives "1 Modell", three give "3 Modelle"; an empty list is shown as a
                // warning.
                Melden(modellHinweis, modelle.Count == 0
                    ? "Der Dienst nennt keine Modelle."
                    : modelle.Count + (modelle.Count == 1 ? " Modell" : " Modelle")
                      + " geladen – Auswahl über den Pfeil.",
                    modelle.Count == 0 ? Aussehen.Warnung : Aussehen.Erfolg);
            }
            catch (KorrekturFehler e)
            {
                if (!IsDisposed && ReferenceEquals(stand, aktuell))
                {
                    Melden(modellHinweis, "✕  " + e.Message, Aussehen.Fehler);
                }
            }
            catch (OperationCanceledException)
            {
                // Das Fenster wurde geschlossen – nichts mehr zu tun.
            }
            finally
            {
                // Runs on success, error and cancellation, so the link is always re-enabled while
                // the window exists.
                if (listeAbbruch != null) { listeAbbruch.Dispose(); listeAbbruch = null; }
                if (!IsDisposed)
                {
                    modelleLaden.Enabled = true;
                }
            }
        }

        // =========================================================== Tasten

        internal void TasteMelden()
        {
            string fehler = Tastatur.Pruefen(Taste.Vk, Taste.Mod);
            if (fehler != null)
            {
                Melden(tasteHinweis, fehler, Aussehen.Fehler);
            }
            else
            {
                Melden(tasteHinweis, "Ins Feld klicken und die gewünschte Taste drücken. "
                    + "Text markieren, Taste drücken – fertig."
                    + (Taste.Vk == Tastatur.F7 && Taste.Mod == 0
                        ? " F7 öffnet dann in Word und Outlook nicht mehr deren eigene Prüfung."
                        : ""),
                    Aussehen.Grau);
            }

            string uegrund = UeGrund();
            Melden(ueHinweis, uegrund
                ?? "Markierten Text übersetzen und an seine Stelle setzen "
                   + "(rückgängig mit Strg+Z), mit derselben KI wie beim Prüfen. "
                   + "Nimmt das Fenster nichts an (nur lesbarer Text), zeigt das "
                   + "Programm die Übersetzung.",
                uegrund != null ? Aussehen.Fehler : Aussehen.Grau);

            string grund = OcrGrund();
            Melden(ocrHinweis, grund
                ?? "Bereich auf dem Bildschirm aufziehen – der Text darin landet in der "
                   + "Zwischenablage. Die Texterkennung von Windows läuft auf diesem PC, "
                   + "nichts geht ins Netz.",
                grund != null ? Aussehen.Fehler : Aussehen.Grau);
        }

        /// <summary>
        /// Tastatur.Pruefen runs first; the clash with the check key is reported only if the key
        /// itself is valid.
        /// </summary>
        private string OcrGrund()
        {
            string fehler = Tastatur.Pruefen(TasteOcr.Vk, TasteOcr.Mod);
            if (fehler == null && TasteOcr.Vk == Taste.Vk && TasteOcr.Mod == Taste.Mod)
            {
                fehler = "Das ist schon die Taste zum Prüfen. Bitte eine andere wählen.";
            }

            return fehler;
        }

        /// <summary>
        /// Checks the translate key against the check key first and the OCR key second, so only the
        /// first clash found is shown.
        /// </summary>
        private string UeGrund()
        {
            string fehler = Tastatur.Pruefen(TasteUe.Vk, TasteUe.Mod);
            if (fehler == null && TasteUe.Vk == Taste.Vk && TasteUe.Mod == Taste.Mod)
            {
                fehler = "Das ist schon die Taste zum Prüfen. Bitte eine andere wählen.";
            }

            if (fehler == null && TasteUe.Vk == TasteOcr.Vk && TasteUe.Mod == TasteOcr.Mod)
            {
                fehler = "Das ist schon die Taste für die Texterkennung. Bitte eine andere wählen.";
            }

            return fehler;
        }

        /// <summary>
        /// Tests with the unsaved draft, model and rules; nothing is written to the settings.
        /// </summary>
        private async void VerbindungTesten()
        {
            EntwurfMerken();
            string schluessel, adresse;
            string fehler = Vorbereiten(out schluessel, out adresse);
            if (fehler != null)
            {
                TestMelden(fehler, Aussehen.Fehler);
                return;
            }

            // Remembers the provider being tested, because the user can switch while it runs.
            KiAnbieter stand = aktuell;
            // Disabling the button keeps a second test from replacing testAbbruch while one runs.
            Testen.Enabled = false;
            TestMelden("Prüfe die Verbindung …", Aussehen.Grau);
            testAbbruch = new CancellationTokenSource();
            try
            {
                // Mit den gerade eingetragenen Werten – ohne sie zu speichern.
                Korrektur ergebnis = await Dienst.Pruefen(stand, adresse, schluessel, ModellName(),
                    Regeln.Text, TestText, testAbbruch.Token);
                // Inzwischen die KI gewechselt? Das Ergebnis gehört nicht mehr zur Anzeige.
                if (IsDisposed || !ReferenceEquals(stand, aktuell))
                {
                    return;
                }

                // Milliseconds become seconds with one decimal: 1234 ms shows as 1.2 s, the
                // decimal separator coming from the current culture.
                TestMelden("✓  Verbindung steht (" + (ergebnis.Millisekunden / 1000.0).ToString("0.0")
                    + " s). Aus „" + TestText + "“ wurde „" + ergebnis.Kern + "“.",
                    Aussehen.Erfolg);
            }
            catch (KorrekturFehler e)
            {
                if (!IsDisposed && ReferenceEquals(stand, aktuell))
                {
                    TestMelden("✕  " + e.Message, Aussehen.Fehler);
                }
            }
            catch (OperationCanceledException)
            {
                // Das Fenster wurde geschlossen – nichts mehr zu tun.
            }
            finally
            {
                if (testAbbruch != null) { testAbbruch.Dispose(); testAbbruch = null; }
                if (!IsDisposed)
                {
                    Testen.Enabled = true;
                }
            }
        }

        /// <summary>
        /// Makes the result label visible; AnbieterZeigen hides it again on a provider switch.
        /// </summary>
        private void TestMelden(string text, Color farbe)
        {
            TestErgebnis.Text = text;
            TestErgebnis.ForeColor = farbe;
            TestErgebnis.Visible = true;
        }

        /// <summary>
        /// Checks run in a fixed order: hotkeys, key, address, model, then whether the keys can be
        /// registered; only if all pass is anything written.
        /// </summary>
        private void Uebernehmen()
        {
            // Alle Tasten des Programms müssen verschieden sein, sonst schluckt die
            // eine die andere.
            if (Tastatur.Pruefen(Taste.Vk, Taste.Mod) != null || OcrGrund() != null || UeGrund() != null)
            {
                TasteMelden();
                // Focus goes to the first bad key in the order check key, translate key, OCR key.
                Programm.Fokus(Tastatur.Pruefen(Taste.Vk, Taste.Mod) != null ? Taste
                    : (UeGrund() != null ? TasteUe : TasteOcr));
                return;
            }

            EntwurfMerken();
            string schluessel, adresse;
            string fehler = Vorbereiten(out schluessel, out adresse);
            // Vorbereiten returns only text, so the missing-key case is recognised again from its
            // condition to point at the key field.
            if (fehler != null && aktuell.SchluesselNoetig && schluessel.Length == 0)
            {
                // Ohne Schlüssel sinnlos zu speichern.
                Melden(schluesselHinweis, "Bitte einen API-Schlüssel eintragen – "
                    + "ohne ihn kann nichts geprüft werden.", Aussehen.Fehler);
                Programm.Fokus(Schluessel);
                return;
            }

            // Any other preparation error is about the address.
            if (fehler != null)
            {
                Melden(adresseHinweis, fehler, Aussehen.Fehler);
                Programm.Fokus(AdresseFeld);
                return;
            }

            if (ModellName().Length == 0)
            {
                Melden(modellHinweis, "Bitte ein Modell wählen – „Modelle laden“ "
                    + "zeigt, welche es gibt.", Aussehen.Fehler);
                Programm.Fokus(Modell);
                return;
            }

            // Same order the callback expects: check, OCR, translate, each as vk then mod.
            int frei = tastenProbieren(new int[] { Taste.Vk, Taste.Mod, TasteOcr.Vk, TasteOcr.Mod,
                TasteUe.Vk, TasteUe.Mod });
            if (frei == 0)
            {
                // Jeder Anbieter behält seine Zugänge; nur der aktuelle zieht mit.
                EntwurfVon(aktuell).Zugang.Modell = ModellName();
                // Only providers opened in this dialog have drafts; all others stay as stored.
                foreach (KeyValuePair<string, Entwurf> entwurf in entwuerfe)
                {
                    // An empty new key leaves the stored encrypted key unchanged.
                    if (entwurf.Value.NeuerSchluessel.Length > 0)
                    {
                        entwurf.Value.Zugang.SchluesselGeschuetzt =
                            Einstellungen.Schuetzen(entwurf.Value.NeuerSchluessel);
                    }

                    einst.ZugangSetzen(entwurf.Key, entwurf.Value.Zugang);
                }

                // Makes the shown provider the active one in the settings.
                einst.Wechseln(aktuell.Kennung);
                einst.TasteVk = Taste.Vk;
                einst.TasteMod = Taste.Mod;
                einst.TasteOcrVk = TasteOcr.Vk;
                einst.TasteOcrMod = TasteOcr.Mod;
                einst.TasteUeVk = TasteUe.Vk;
                einst.TasteUeMod = TasteUe.Mod;
                string ziel = Zielsprache.Text.Trim();
                // Empty text and the automatic entry are both stored as null.
                einst.Zielsprache = ziel.Length == 0 || ziel == ZielAutomatisch ? null : ziel;
                einst.Vorschau = Vorschau.Checked;
                // Rules equal to the default are stored as null, like empty rules.
                string regeln = Logik.Einheitlich(Regeln.Text).Trim();
                einst.Regeln = regeln.Length == 0 || regeln == Logik.StandardRegeln
                    ? null : regeln;
                // On a save error a message appears and the dialog stays open, so the user can try
                // again or cancel.
                try
                {
                    einst.Speichern();
                }
                catch (System.IO.IOException e)
                {
                    MessageBox.Show(this, "Die Einstellungen ließen sich nicht speichern: "
                        + e.Message, "Korrektur",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                catch (UnauthorizedAccessException e)
                {
                    MessageBox.Show(this, "Die Einstellungen ließen sich nicht speichern: "
                        + e.Message, "Korrektur",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Mit eigenem Ordner bleibt der Autostart unberührt.
                if (!einst.EigenerOrdner)
                {
                    try
                    {
                        Textkorrektur.Autostart.Setzen(Autostart.Checked);
                    }
                    catch (UnauthorizedAccessException e)
                    {
                        Protokoll.Fehler(einst.Ordner, "Autostart nicht gesetzt: " + e.Message);
                    }
                    catch (System.Security.SecurityException e)
                    {
                        Protokoll.Fehler(einst.Ordner, "Autostart nicht gesetzt: " + e.Message);
                    }
                }

                DialogResult = DialogResult.OK;
                Close();
                return;
            }

            // Maps the callback's answer to the field and hint of the key that is taken: 1 the
            // check key, 2 the OCR key, anything else the translate key.
            TastenFeld belegt = frei == 1 ? Taste
                : (frei == 2 ? TasteOcr : TasteUe);
            Label hinweis = frei == 1 ? tasteHinweis
                : (frei == 2 ? ocrHinweis : ueHinweis);
            Melden(hinweis, Tastatur.Name(belegt.Vk, belegt.Mod)
                + " ist schon von einem anderen Programm belegt. "
                + "Bitte eine andere Taste wählen.", Aussehen.Fehler);
            Programm.Fokus(belegt);
        }
    }
}
