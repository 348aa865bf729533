/*
 * Pairs a named table reading with its preview and a verdict, ranks two verdicts and renders a
 * verdict as a German summary. Vergleiche builds a six-number key per verdict and compares the
 * keys entry by entry, so the first difference decides. Satz joins its parts with " · ", and Text
 * puts the name in front.
 */
using System.Globalization;

namespace ElreTro.Betrieb;

// Eine benannte Lesart: der Entwurf unter seinem Namen, seine Vorschau an der Rechnung
// und das Urteil über sie.
public sealed record TabellenLesart( string Name, TabellenEntwurf Entwurf,
    TabellenVorschau Vorschau, LesartBewertung Bewertung )
{
    public string Text => Name + " · " + Bewertung.Satz;
}

// Wie eine Lesart an der Rechnung ausgeht.
public sealed record LesartBewertung( int Positionen, bool GehtAuf, decimal? Unterschied,
    int ZeilenprobeStimmt, int ZeilenprobeVon, int NichtGelesen, int Auffaellig,
    bool AusBetragszeilen )
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// A verdict counts as backed only when it has at least one position and was not built from
    /// amount lines.
    /// </summary>
    public bool Belegt { get => Positionen > 0 && !AusBetragszeilen; }

    internal int Vergleiche( LesartBewertung andere )
    {
        // Larger keys rank higher, so a positive result means this verdict wins. For example, 3 of
        // 5 matching line checks gives -2, which beats 1 of 4 at -3.
        static int[] Schluessel( LesartBewertung f ) => [
            f.Belegt ? 1 : 0,
            f.Belegt && f.GehtAuf ? 1 : 0,
            -(f.ZeilenprobeVon - f.ZeilenprobeStimmt),
            -f.NichtGelesen,
            -f.Auffaellig,
            f.ZeilenprobeStimmt ];

        int[] a = Schluessel( this );
        int[] b = Schluessel( andere );
        for( int i = 0; i < a.Length; i++ )
            if( a[i] != b[i] )
                return a[i].CompareTo( b[i] );
        return 0;
    }

    public string Satz
    {
        get
        {
            var teile = new List<string> { Positionen == 1 ? "1 Position" : $"{Positionen} Positionen" };
            // An Unterschied of -12.5 prints as "Summe weicht um 12,50 € ab" through de-DE
            // formatting. Null or zero prints as "Summe nicht geprüft".
            teile.Add( GehtAuf ? "geht auf"
                : Unterschied is { } d and not 0 ? "Summe weicht um "
                    + Math.Abs( d ).ToString( "N2", De ) + " € ab"
                : "Summe nicht geprüft" );
            if( ZeilenprobeVon > 0 )
                teile.Add( $"Menge × Preis stimmt {ZeilenprobeStimmt} von {ZeilenprobeVon}" );
            if( NichtGelesen > 0 )
                teile.Add( NichtGelesen == 1 ? "1 Zeile mit Betrag nicht gelesen"
                    : $"{NichtGelesen} Zeilen mit Betrag nicht gelesen" );
            if( Auffaellig > 0 )
                teile.Add( Auffaellig == 1 ? "1 Position auffällig" : $"{Auffaellig} Positionen auffällig" );
            return string.Join( " · ", teile );
        }
    }
}
