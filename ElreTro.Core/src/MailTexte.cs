using System.Text.RegularExpressions;

namespace ElreTro.Core;

/// <summary>
/// Betreff und Text der versandten E-Mail, mit den Platzhaltern aus der Rechnung. Getrennt von den
/// Profilen, damit die Ausgabe ohne Windows-Abhängigkeit testbar ist.
/// </summary>
public static class MailTexte
{
    /// <summary>Der Standardbetreff: Belegart und Rechnungsnummer.</summary>
    public const string StandardBetreffMuster = "[Belegart] [RG-Nr]";

    /// <summary>Ersetzt die Platzhalter in einem Betreff; ohne Muster gilt der Standardbetreff.</summary>
    public static string ErzeugeBetreff( string muster, Invoice rechnung, string profilName, IEnumerable<string> dateien )
    {
        // An empty or whitespace-only pattern uses the standard subject.
        var ergebnis = Platzhalter.Ersetze(
            string.IsNullOrWhiteSpace( muster ) ? StandardBetreffMuster : muster,
            rechnung, profilName, dateien );
        // Trim removes spaces left by empty placeholders at the edges.
        return ergebnis.Trim();
    }

    /// <summary>
    /// Der Nachrichtentext. Bei HTML bleibt ein Muster mit Tags, wie es ist; reiner Text wird zu HTML
    /// gewandelt, und die eingesetzten Werte werden maskiert.
    /// </summary>
    public static string ErzeugeText( string muster, Invoice rechnung, string profilName, bool html )
    {
        if ( string.IsNullOrWhiteSpace( muster ) )
            return string.Empty;
        if ( !html )
            return Platzhalter.Ersetze( muster, rechnung, profilName ).Trim();

        // A pattern counts as HTML as soon as something tag-like appears; otherwise it is escaped
        // and line breaks become br.
        var vorlage = Regex.IsMatch( muster, @"<\s*[a-zA-Z][^>]*>" ) ? muster : TextAlsHtml( muster );
        // MaskiereHtml applies to the inserted values, so invoice data cannot bring in tags.
        return Platzhalter.Ersetze( vorlage, rechnung, profilName, null, MaskiereHtml ).Trim();
    }

    /// <summary>Wandelt Text in HTML: Sonderzeichen maskiert, Zeilenumbrüche als &lt;br&gt;.</summary>
    public static string TextAlsHtml( string text )
    {
        // First escape, then insert br, otherwise the br would itself be escaped.
        return MailTexte.MaskiereHtml( text ).Replace( "\r\n", "\n" ).Replace( "\n", "<br>\n" );
    }

    /// <summary>Maskiert die HTML-Sonderzeichen.</summary>
    public static string MaskiereHtml( string wert )
        => wert.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" ).Replace( "\"", "&quot;" );

    /// <summary>Füllt {Platzhalter} und [Platzhalter] einer HTML-Vorlage aus, auch wenn Tags darin
    /// stehen; diese Tags bleiben hinter dem Wert erhalten.</summary>
    public static string FuelleHtml( string html, IEnumerable<KeyValuePair<string, string>> werte )
    {
        foreach ( var wert in werte )
        {
            // Keys may come with or without curly braces.
            var kennung = wert.Key.Trim( '{', '}' );
            // Also finds placeholders broken up by editor tags, e.g. "[<b>RG-Nr</b>]"; the tags
            // are put back after the value.
            html = Regex.Replace(
                html,
                @"[\[{](?:\s*<[^>]+>\s*)*" + Regex.Escape( kennung ) + @"(?:\s*<[^>]+>\s*)*[\]}]",
                m => MailTexte.MaskiereHtml( wert.Value )
                     + string.Concat( Regex.Matches( m.Value, @"<[^>]+>" ).Select( t => t.Value ) ),
                RegexOptions.IgnoreCase );
        }
        return html;
    }
}
