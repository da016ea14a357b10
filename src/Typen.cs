/*
 * Declares the shared enums and the IZiel interface, with no behaviour of their own. IZiel's
 * members take or return native window handles as IntPtr. Its one asynchronous member, TastenFrei,
 * takes a millisecond count and returns Task<bool>.
 */
using System;
using System.Threading.Tasks;

namespace Textkorrektur {
    public enum Ausgang {
        Laeuft,
        KeinZiel,
        Konsole,
        KeinSchluessel,
        TastenGehalten,
        KeinText,
        ZuLang,
        Abgebrochen,
        Fehler,
        KeineFehler,
        Uebernommen,
        Unbestaetigt,
        Vorschau,
    }

    public enum HinweisArt {
        Arbeit,
        Erfolg,
        Info,
        Warnung,
        Fehler,
    }

    public interface IZiel {
        IntPtr Vorne();
        bool Eigenes(IntPtr fenster);
        bool Konsole(IntPtr fenster);
        bool Gibt(IntPtr fenster);
        bool Erhoeht(IntPtr fenster);
        void AltMaskieren();
        Task<bool> TastenFrei(int ms);
        bool Kopieren();
        bool Einfuegen();
        bool Holen(IntPtr fenster);
    }

    public enum KnopfArt {
        Glut,
        Rand,
        Still,
    }

    public enum Schnittstelle {
        Messages,
        Chat,
    }

    /// <summary>
    /// VorschauFenster.Rotstift draws Weg pieces struck through in the Weg colours, Neu pieces in
    /// the Neu colours, and every other piece plain.
    /// </summary>
    public enum StueckArt {
        Gleich,
        Weg,
        Neu,
    }
}
