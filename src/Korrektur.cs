using System;

namespace Textkorrektur
{
    /// <summary>Das Ergebnis einer Prüfung: der neue Kern und was der Dienst dafür brauchte.</summary>
    public sealed class Korrektur
    {
        public string Kern { get; set; }
        /// <summary>Ob die Antwort den Text zwischen &lt;korrektur&gt; und &lt;/korrektur&gt; lieferte.</summary>
        public bool MitRahmen { get; set; }
        public int EingabeTokens { get; set; }
        public int AusgabeTokens { get; set; }
        public long Millisekunden { get; set; }
    }

    /// <summary>Die gelesene Antwort eines Modells, vor dem Auswerten.</summary>
    public sealed class ModellAntwort
    {
        public string Text { get; set; }
        /// <summary>Der Stoppgrund in den Namen der Messages-API (max_tokens, refusal, …).</summary>
        public string StopGrund { get; set; }
        public int EingabeTokens { get; set; }
        public int AusgabeTokens { get; set; }
    }

    /// <summary>Ein Fehler, dessen Meldung so, wie sie ist, dem Benutzer gezeigt wird.</summary>
    public sealed class KorrekturFehler : Exception
    {
        public KorrekturFehler(string meldung) : base(meldung) { }
    }
}
