namespace Textkorrektur
{
    /// <summary>Ein markierter Text, zerlegt in Leerraum vorn, Kern und Leerraum hinten.</summary>
    public sealed class Teile
    {
        public string Vorn { get; set; }
        public string Kern { get; set; }
        public string Hinten { get; set; }
    }

    /// <summary>Ein Stück des Vergleichs: gleich geblieben, entfallen oder neu.</summary>
    public sealed class Stueck
    {
        public Stueck(StueckArt art, string text)
        {
            Art = art;
            Text = text;
        }

        public StueckArt Art { get; private set; }
        public string Text { get; private set; }
    }

    /// <summary>Eine Änderungsstelle für die Liste: vorher und nachher.</summary>
    public sealed class Aenderung
    {
        public string Alt { get; set; }
        public string Neu { get; set; }
    }
}
