using System.Security.Cryptography;
using System.Text;

namespace ElreTro.Core;

/// <summary>
/// Der Lizenzschlüssel zur Drucker-Version – und das umgekehrte Stück: das Werkzeug, mit dem
/// der Hersteller ihn erzeugt. Beide Seiten stehen in einem Quelltext, damit das Format nie
/// auseinanderdriftet; das Programm prüft über <see cref="TryLese(string?, out Lizenz?, out string)"/>,
/// das Werkzeug erzeugt über <see cref="Nutzdaten"/> und <see cref="Text"/>.
/// </summary>
/// <remarks>
/// Form: <c>NITZ-AAAAA-BBBBB-…</c> – das Produktpräfix, danach die Daten in Gruppen zu fünf Zeichen
/// in Crockford-Base32. Nutzdaten: Formatversion, Schlüsselkennung, Nummer (vier Byte), Art (obere
/// vier Bit) und Edition (untere vier Bit), Arbeitsplätze, Firmen, Module (zwei Byte), Gültig-bis und
/// Updates-bis als Tage seit 01.01.2026 (0 = offen), Anzahl der Firmen-Prüfsummen. Formatversion 2
/// hängt Produkt, Länge und Text des Lizenznehmers an. Danach je Firma sechs Byte Prüfsumme, dann eine
/// 64 Byte große ECDSA-Signatur (P-256): den öffentlichen Prüfschlüssel trägt jedes Programm eingebettet
/// (<see cref="OeffentlicheSchluessel"/>), den geheimen trägt ausschließlich das Werkzeug. Zwei Zeichen
/// Fehlerprüfung ganz am Ende (SHA-256 der Daten, Crockford-Alphabet) – ein Zahlendreher ergibt einen
/// verständlichen Tippfehlerhinweis statt „ungültig“. Das Präfix NITZ gehört zum Zugferd-Drucker,
/// NITO zu den anderen Produkten.
/// </remarks>
public static class LizenzSchluessel
{
    /// <summary>Das für den Druckerschlüssel fest vergebene Produktpräfix.</summary>
    public const string Praefix = "NITZ";

    /// <summary>Die Form der Nutzdaten ohne Produkt und Lizenznehmer.</summary>
    public const byte Formatversion = 1;

    /// <summary>Die Form mit Produkt und Lizenznehmer (Formatversionsbyte 2).</summary>
    public const byte FormatversionMitProdukt = 2;

    /// <summary>Die längste UTF-8-Form eines Lizenznehmers in den Nutzdaten.</summary>
    public const int LizenznehmerHoechstens = 80;

    /// <summary>Die feste Länge einer ECDSA-P256-Signatur im Lizenzschlüssel.</summary>
    public const int SignaturLaenge = 64;

    /// <summary>Die Länge einer Firmen-Prüfsumme in Byte.</summary>
    public const int PruefsummenLaenge = 6;

    // Kopf in den Nutzdaten: Formatversion, Schlüsselkennung, Nummer (vier Byte), Art und Edition,
    // Arbeitsplätze, Firmen, Module, zwei Stichtage und die Anzahl der Firmen-Prüfsummen.
    // Formatversion 2 hängt Produkt und Länge des Lizenznehmers an.
    private const int KopfLaenge = 16;
    /// <summary>
    /// Format-2 header: the 16 bytes of version 1 plus product (byte 16) and licensee length (byte
    /// 17); the licensee text starts at byte 18.
    /// </summary>
    private const int KopfLaengeMitProdukt = 18;

    /// <summary>
    /// Crockford alphabet with 32 symbols, so one character carries exactly five bits; I, L, O and
    /// U are absent, and the reader maps I/L to 1 and O to 0.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    /// <summary>
    /// Both prefixes are stripped on reading; which product a key belongs to is decided only by the
    /// signed product byte, not by the prefix.
    /// </summary>
    private static readonly string[] BekanntePraefixe = [ Praefix, "NITO" ];
    /// <summary>
    /// Reference day for both date fields: day value 1 is 01.01.2026, 0 means open, so the last
    /// storable day is 65534 days later.
    /// </summary>
    private static readonly DateOnly Bezugstag = new(2026, 1, 1);

    // Die öffentlichen Prüfschlüssel je Schlüsselkennung: das ist die Vorhaltung zur Schlüsselrotation.
    // Alte, im Feld liegende Lizenzschlüssel laufen mit dem alten Eintrag weiter.
    private static readonly Dictionary<byte, string> OeffentlicheSchluessel = new()
    {
        [ 1 ]
            = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEiJT/piWEcT1n329V9hIsQSiXcjwMjvTEY9Jz8vjyF3dsGLZFotq6Kb4CzqF6FuJp1bXomV2wzhL3yRdRnf4thA==",
    };

    /// <summary>
    /// AsyncLocal keeps test keys confined to the current asynchronous flow; parallel runs keep
    /// seeing the built-in keys.
    /// </summary>
    private static readonly AsyncLocal<IReadOnlyDictionary<byte, string>?> SchluesselImAblauf = new();

    /// <summary>Richtet die öffentlichen Prüfschlüssel im aktuellen Aufrufbereich ein und setzt sie
    /// danach zurück – zum Prüfen, mit Prüfschlüsseln statt denen des Programms.</summary>
    public static IDisposable FuerAblauf( IReadOnlyDictionary<byte, string> schluessel )
    {
        // The previous value is restored rather than cleared, so nested calls each return to their
        // outer state.
        var vorher = SchluesselImAblauf.Value;
        SchluesselImAblauf.Value = schluessel;
        return new Zuruecksetzen( () => SchluesselImAblauf.Value = vorher );
    }

    /// <summary>
    /// Without an installed flow value the keys built into the program apply.
    /// </summary>
    private static IReadOnlyDictionary<byte, string> Schluessel
        => SchluesselImAblauf.Value ?? OeffentlicheSchluessel;

    private sealed class Zuruecksetzen( Action aktion ) : IDisposable
    {
        public void Dispose() => aktion();
    }

    /// <summary>Normiert die Firmenkennung: Großschrift, alles Unzulässige entfernt – so greifen
    /// Kleinschreibung oder ein dazwischengerutschter Leerschlag nicht am Wert vorbei.</summary>
    public static string Normiere( string? kennung )
    {
        // Upper case first, then filtered, so "de 123-456" and "DE123456" end up at the same
        // value.
        var buchstaben = ( kennung ?? string.Empty )
            .ToUpperInvariant()
            .Where( char.IsAsciiLetterOrDigit )
            .ToArray();
        var normiert = new string( buchstaben );
        // Beginnt die Kennung mit zwei Buchstaben (Länderkennung), bleibt sie ganz; sonst zählen nur die Ziffern.
        return normiert.Length >= 2 && char.IsAsciiLetter( normiert[ 0 ] ) && char.IsAsciiLetter( normiert[ 1 ] )
            ? normiert
            : new string( normiert.Where( char.IsAsciiDigit ).ToArray() );
    }

    /// <summary>Die Prüfsumme einer Firmenkennung: die ersten sechs Byte des SHA-256 über die
    /// normierte Kennung als Hex; leer, wenn nach dem Normieren nichts bleibt.</summary>
    public static string Pruefsumme( string? kennung )
    {
        // Prefixed with "NITZ-Kennung:" before hashing; tool and program must use the same prefix,
        // or every stored checksum misses.
        var normiert = Normiere( kennung );
        if ( normiert.Length == 0 )
            return string.Empty;
        // Six bytes as hex give twelve characters; Nutzdaten reads exactly this form back with
        // FromHexString.
        return Convert.ToHexString( SHA256.HashData( Encoding.UTF8.GetBytes( "NITZ-Kennung:" + normiert ) ), 0, PruefsummenLaenge );
    }

    /// <summary>Das Präfix, mit dem ein Schlüssel des Produkts beginnt.</summary>
    public static string PraefixFuer( Produkt produkt )
        => produkt != Produkt.ZugferdDrucker ? "NITO" : Praefix;

    /// <summary>Der lesbare Produktname zur Meldung, wenn ein Schlüssel zu einem anderen Produkt
    /// gehört als dem geforderten.</summary>
    public static string Name( Produkt produkt ) => produkt switch
    {
        Produkt.ZugferdDrucker => "BRARITO-ZUGFeRD-Drucker",
        Produkt.WinFuxOcr => "WinFux OCR",
        _ => $"Produkt {(byte)produkt}"
    };

    /// <summary>Die binären Nutzdaten des Lizenzschlüssels ohne Signatur – je nach Produkt in
    /// Formatversion 1 oder 2.</summary>
    public static byte[] Nutzdaten( Lizenz lizenz, byte schluesselKennung )
    {
        ArgumentNullException.ThrowIfNull( lizenz );
        var kennungen = lizenz.KennungsPruefsummen;
        // The count is stored in a single byte (byte 15), so more than 255 entries cannot be
        // encoded.
        if ( kennungen.Count > byte.MaxValue )
            throw new ArgumentException( "Zu viele Firmenkennungen.", nameof( lizenz ) );

        // Only keys of other products carry product and licensee; Zugferd-Drucker keys stay in
        // format 1 and stay readable by older readers.
        var produktdaten = lizenz.Produkt != Produkt.ZugferdDrucker;
        var lizenznehmer = produktdaten ? Encoding.UTF8.GetBytes( lizenz.Lizenznehmer ) : [];
        // The limit keeps the length within byte 17 and applies to the UTF-8 bytes, not the
        // characters: a licensee of 40 umlauts is already 80 bytes.
        if ( lizenznehmer.Length > LizenznehmerHoechstens )
            throw new ArgumentException( $"Lizenznehmer zu lang (höchstens {LizenznehmerHoechstens} Byte).", nameof( lizenz ) );
        var kopf = produktdaten ? KopfLaengeMitProdukt + lizenznehmer.Length : KopfLaenge;
        var daten = new byte[ kopf + kennungen.Count * PruefsummenLaenge ];
        daten[ 0 ] = produktdaten ? FormatversionMitProdukt : Formatversion;
        daten[ 1 ] = schluesselKennung;
        // License number big-endian: 0x01020304 becomes the bytes 01 02 03 04.
        daten[ 2 ] = ( byte )( lizenz.Lizenznummer >> 24 );
        daten[ 3 ] = ( byte )( lizenz.Lizenznummer >> 16 );
        daten[ 4 ] = ( byte )( lizenz.Lizenznummer >> 8 );
        daten[ 5 ] = ( byte )lizenz.Lizenznummer;
        // Art takes the upper, Edition the lower four bits; values from 16 up would overwrite
        // neighbouring bits.
        daten[ 6 ] = ( byte )( ( ( byte )lizenz.Art << 4 ) | ( int )lizenz.Edition );
        // Counts above 255 are silently capped to 255 instead of failing.
        daten[ 7 ] = ( byte )Math.Clamp( lizenz.Arbeitsplaetze, 0, byte.MaxValue );
        daten[ 8 ] = ( byte )Math.Clamp( lizenz.Firmen, 0, byte.MaxValue );
        daten[ 9 ] = ( byte )( ( ushort )lizenz.Module >> 8 );
        daten[ 10 ] = ( byte )( ushort )lizenz.Module;
        SchreibeTag( daten, 11, lizenz.GueltigBis );
        SchreibeTag( daten, 13, lizenz.UpdatesBis );
        daten[ 15 ] = ( byte )kennungen.Count;
        if ( produktdaten )
        {
            // KopfLaenge is used here as the position 16, where the product byte sits.
            daten[ KopfLaenge ] = ( byte )lizenz.Produkt;
            daten[ 17 ] = ( byte )lizenznehmer.Length;
            lizenznehmer.CopyTo( daten, KopfLaengeMitProdukt );
        }
        for ( var i = 0; i < kennungen.Count; i++ )
        {
            // Throws FormatException for non-hex text; checksums must be exactly twelve hex
            // characters.
            var pruefsumme = Convert.FromHexString( kennungen[ i ] );
            if ( pruefsumme.Length != PruefsummenLaenge )
                throw new ArgumentException( $"Prüfsumme „{kennungen[ i ]}“ hat nicht {PruefsummenLaenge} Byte.", nameof( lizenz ) );
            pruefsumme.CopyTo( daten, kopf + i * PruefsummenLaenge );
        }
        return daten;
    }

    /// <summary>Der lesbare Lizenzschlüssel aus Nutzdaten und Signatur: Präfix, Fünfergruppen und
    /// zwei Prüfzeichen.</summary>
    public static string Text( byte[] nutzdaten, byte[] signatur )
    {
        ArgumentNullException.ThrowIfNull( nutzdaten );
        ArgumentNullException.ThrowIfNull( signatur );
        byte[] daten = [ .. nutzdaten, .. signatur ];
        // The check characters cover data and signature, so any flipped character within the key
        // shows up as a typo.
        var zeichen = Base32( daten ) + Pruefzeichen( daten );
        // Groups of five; the last group may be shorter.
        var gruppen = Enumerable.Range( 0, ( zeichen.Length + 4 ) / 5 )
            .Select( i => zeichen.Substring( i * 5, Math.Min( 5, zeichen.Length - i * 5 ) ) );
        // The prefix comes from the product byte of the data; format 1 is always NITZ.
        var praefix = nutzdaten.Length >= KopfLaengeMitProdukt && nutzdaten[ 0 ] == FormatversionMitProdukt
            ? PraefixFuer( ( Produkt )nutzdaten[ KopfLaenge ] )
            : Praefix;
        return praefix + "-" + string.Join( "-", gruppen );
    }

    /// <summary>Liest und prüft einen Lizenzschlüssel des Zugferd-Druckers; die Rückgabe trägt im
    /// Erfolgsfall auch den Schlüsseltext.</summary>
    public static bool TryLese( string? text, out Lizenz? lizenz, out string fehler )
        => TryLese( text, Produkt.ZugferdDrucker, out lizenz, out fehler );

    /// <summary>Liest und prüft einen Lizenzschlüssel; ist <paramref name="erwartet"/> gesetzt, muss
    /// er zu diesem Produkt gehören.</summary>
    public static bool TryLese( string? text, Produkt? erwartet, out Lizenz? lizenz, out string fehler )
    {
        lizenz = null;
        // Separators, spaces and lower case from a copied key do not matter.
        var zeichen = new string( ( text ?? string.Empty ).ToUpperInvariant().Where( char.IsAsciiLetterOrDigit ).ToArray() );
        var praefix = BekanntePraefixe.FirstOrDefault( p => zeichen.StartsWith( p, StringComparison.Ordinal ) );
        if ( praefix is not null )
            zeichen = zeichen[ praefix.Length.. ];
        // Fehlerprüfung (letzte beide Zeichen) vor der Längenprüfung: ein Tippfehler am Ende eines langen Schlüssels soll ein
        // Tippfehlerhinweis sein, keine „ungültig“-Meldung.
        if ( zeichen.Length < 10 )
        {
            fehler = "Das ist kein Lizenzschlüssel (zu kurz).";
            return false;
        }
        // Everything except the last two characters is data; the check is computed over the
        // decoded bytes, not the text.
        var roh = zeichen[ ..^2 ];
        var daten = AusBase32( roh );
        // AusBase32 returns null on an unknown character; that too counts as a typo.
        if ( daten is null || Pruefzeichen( daten ) != zeichen[ ^2.. ] )
        {
            fehler = "Der Lizenzschlüssel enthält einen Tippfehler – bitte vollständig aus der Mail kopieren.";
            return false;
        }

        var produktdaten = daten.Length != 0 && daten[ 0 ] == FormatversionMitProdukt;
        // Too short or an unknown format version: both are treated as a key from a newer version.
        if ( daten.Length < ( produktdaten ? KopfLaengeMitProdukt : KopfLaenge ) + SignaturLaenge
            || ( daten[ 0 ] != Formatversion && !produktdaten ) )
        {
            fehler = "Der Lizenzschlüssel stammt aus einer neueren Programmversion – bitte das Programm aktualisieren.";
            return false;
        }

        // Number of company checksums, read from byte 15 before the length check below.
        var prueffrucht = daten[ 15 ];
        var kopf = produktdaten ? KopfLaengeMitProdukt + daten[ 17 ] : KopfLaenge;
        // Example format 2 with a 10-byte licensee and 2 companies: 18 + 10 + 2 * 6 = 40 bytes of
        // payload, the signature at 40..104.
        var nutzende = kopf + prueffrucht * PruefsummenLaenge;
        // Checked before slicing, so an oversized count or licensee length does not read past the
        // end.
        if ( daten.Length < nutzende + SignaturLaenge )
        {
            fehler = "Der Lizenzschlüssel ist unvollständig – bitte vollständig aus der Mail kopieren.";
            return false;
        }

        var nutzdaten = daten[ ..nutzende ];
        var signatur = daten[ nutzende..( nutzende + SignaturLaenge ) ];
        // An unknown key id fails just like a wrong signature; both give the same message.
        if ( !Schluessel.TryGetValue( daten[ 1 ], out var oeffentlich ) || !SignaturGueltig( nutzdaten, signatur, oeffentlich ) )
        {
            fehler = "Der Lizenzschlüssel ist nicht gültig (Signatur passt nicht).";
            return false;
        }

        var produkt = produktdaten ? ( Produkt )nutzdaten[ KopfLaenge ] : Produkt.ZugferdDrucker;
        // The product check only runs after the signature, so the product byte is already
        // confirmed.
        if ( erwartet is { } geforderter && produkt != geforderter )
        {
            fehler = $"Dieser Lizenzschlüssel gehört zu {Name( produkt )}, nicht zu {Name( geforderter )}.";
            return false;
        }

        string lizenznehmer;
        try
        {
            // Strict decoder (throwOnInvalidBytes), so broken UTF-8 ends as an error instead of
            // replacement characters.
            lizenznehmer = produktdaten
                ? new UTF8Encoding( false, true ).GetString( nutzdaten, KopfLaengeMitProdukt, nutzdaten[ 17 ] )
                : string.Empty;
        }
        catch ( DecoderFallbackException )
        {
            fehler = "Der Lizenzschlüssel ist nicht gültig (Lizenznehmer unlesbar).";
            return false;
        }

        lizenz = new Lizenz( ( Edition )( nutzdaten[ 6 ] & 0x0F ), LeseTag( nutzdaten, 11 ), false )
        {
            Lizenznummer = ( ( uint )nutzdaten[ 2 ] << 24 ) | ( ( uint )nutzdaten[ 3 ] << 16 ) | ( ( uint )nutzdaten[ 4 ] << 8 ) | nutzdaten[ 5 ],
            Art = ( LizenzArt )( nutzdaten[ 6 ] >> 4 ),
            Arbeitsplaetze = nutzdaten[ 7 ],
            Firmen = nutzdaten[ 8 ],
            Module = ( Modul )( ( nutzdaten[ 9 ] << 8 ) | nutzdaten[ 10 ] ),
            UpdatesBis = LeseTag( nutzdaten, 13 ),
            KennungsPruefsummen = Enumerable.Range( 0, prueffrucht )
                .Select( i => Convert.ToHexString( nutzdaten, kopf + i * PruefsummenLaenge, PruefsummenLaenge ) )
                .ToArray(),
            Produkt = produkt,
            Lizenznehmer = lizenznehmer,
            Schluessel = Text( nutzdaten, signatur ),
        };

        fehler = string.Empty;
        return true;
    }

    private static void SchreibeTag( byte[] daten, int stelle, DateOnly? tag )
    {
        // Offset by one, so that 0 remains free for "open": 01.01.2026 becomes 1, 02.01.2026
        // becomes 2.
        var wert = tag is null ? 0 : tag.Value.DayNumber - Bezugstag.DayNumber + 1;
        if ( wert < 0 || wert > ushort.MaxValue )
            throw new ArgumentOutOfRangeException( nameof( tag ), "Datum vor 2026 oder zu weit in der Zukunft." );
        daten[ stelle ] = ( byte )( wert >> 8 );
        daten[ stelle + 1 ] = ( byte )wert;
    }

    private static DateOnly? LeseTag( byte[] daten, int stelle )
    {
        var wert = ( daten[ stelle ] << 8 ) | daten[ stelle + 1 ];
        return wert == 0 ? null : DateOnly.FromDayNumber( Bezugstag.DayNumber + wert - 1 );
    }

    private static string Pruefzeichen( byte[] daten )
    {
        var hash = SHA256.HashData( daten );
        Span<char> zeichen = stackalloc char[ 2 ];
        // Each check character takes the lower five bits of a hash byte.
        zeichen[ 0 ] = Alphabet[ hash[ 0 ] & 0x1F ];
        zeichen[ 1 ] = Alphabet[ hash[ 1 ] & 0x1F ];
        return new string( zeichen );
    }

    private static string Base32( byte[] daten )
    {
        // Capacity: eight bits per byte, five per character, rounded up.
        var ausgabe = new StringBuilder( ( daten.Length * 8 + 4 ) / 5 );
        var puffer = 0;
        var bits = 0;
        foreach ( var b in daten )
        {
            puffer = ( puffer << 8 ) | b;
            bits += 8;
            while ( bits >= 5 )
            {
                // From the buffer only the lower bits are ever read; the higher ones shifted out
                // of the int do not matter.
                ausgabe.Append( Alphabet[ ( puffer >> ( bits - 5 ) ) & 0x1F ] );
                bits -= 5;
            }
        }
        // Leftover bits are padded with zeros on the right into a final character.
        if ( bits > 0 )
            ausgabe.Append( Alphabet[ ( puffer << ( 5 - bits ) ) & 0x1F ] );
        return ausgabe.ToString();
    }

    private static byte[]? AusBase32( string zeichen )
    {
        var ausgabe = new List<byte>( ( zeichen.Length * 5 ) / 8 );
        var puffer = 0;
        var bits = 0;
        foreach ( var c in zeichen )
        {
            var wert = c switch
            {
                'I' or 'L' => 1,
                'O' => 0,
                _ => Alphabet.IndexOf( c, StringComparison.Ordinal ),
            };
            if ( wert < 0 )
                return null;
            puffer = ( puffer << 5 ) | wert;
            bits += 5;
            // Leftover bits under eight at the end are dropped; they are the padding from Base32.
            if ( bits >= 8 )
            {
                ausgabe.Add( ( byte )( puffer >> ( bits - 8 ) ) );
                bits -= 8;
            }
        }
        return ausgabe.ToArray();
    }

    /// <summary>Prüft die ECDSA-P256-Signatur gegen den öffentlichen Prüfschlüssel (X.509
    /// SubjectPublicKeyInfo, DER, base64-kodiert).</summary>
    private static bool SignaturGueltig( byte[] nutzdaten, byte[] signatur, string oeffentlich )
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo( Convert.FromBase64String( oeffentlich ), out _ );
            // Expects the 64-byte IEEE-P1363 form (r||s), the default of VerifyData.
            return ecdsa.VerifyData( nutzdaten, signatur, HashAlgorithmName.SHA256 );
        }
        catch ( Exception ex ) when ( ex is CryptographicException or FormatException ) { return false; }
    }
}
