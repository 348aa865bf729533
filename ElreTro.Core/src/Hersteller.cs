namespace ElreTro.Core;

/// <summary>
/// Angaben zum Hersteller dieser Software.
/// </summary>
public static class Hersteller
{
    /// <summary>Firmenname für das „Über…“-Fenster.</summary>
    public const string Name = "Privilio IT Solution e. K.";

    /// <summary>Anschrift in einer Zeile.</summary>
    public const string Anschrift = "Musterweg 1, 12345 Beispielstadt";

    public const string SupportMail = "support@hersteller.example";
    public const string Webseite = "hersteller.example";

    /// <summary>Unterordner des Programmordners für die Lizenztexte.</summary>
    public const string LizenzOrdnerName = "Lizenzen";

    /// <summary>Datei mit den Lizenzen der verwendeten Fremdbibliotheken.</summary>
    public const string DrittanbieterDateiName = "DRITTANBIETER.txt";

    /// <summary>Datei mit den Lizenzbedingungen des Programms.</summary>
    public const string LizenzbedingungenDateiName = "LIZENZBEDINGUNGEN.txt";

    /// <summary>
    /// Ist der Firmenname der des Herstellers? Verglichen werden nur Buchstaben und Ziffern, ohne
    /// Rücksicht auf Groß-/Kleinschreibung.
    /// </summary>
    public static bool IstHersteller(string firmenname)
    {
        if (string.IsNullOrWhiteSpace(firmenname))
            return false;
        // Leer- und Sonderzeichen fallen weg, alles klein geschrieben.
        var normal = new System.Text.StringBuilder();
        // Only letters and digits survive, lower-cased, so "Privilio IT Solution e. K." becomes
        // "privilioitsolutionek".
        foreach (var ch in firmenname)
            if (char.IsLetterOrDigit(ch))
                normal.Append(char.ToLowerInvariant(ch));
        // A prefix test, so any name starting with these letters counts, whatever legal form
        // follows.
        return normal.ToString().StartsWith("privilioit", StringComparison.Ordinal);
    }

    /// <summary>
    /// Herstellerangaben als Beschriftung/Wert-Paare für das „Über…“-Fenster; leere Angaben entfallen.
    /// </summary>
    public static IReadOnlyList<(string Beschriftung, string Wert)> Angaben()
    {
        // The company name is always listed; the optional entries after it are added only when not
        // blank.
        var angaben = new List<(string, string)> { ("Hersteller", Name) };
        void Dazu(string beschriftung, string wert)
        {
            if (!string.IsNullOrWhiteSpace(wert))
                angaben.Add((beschriftung, wert.Trim()));
        }
        Dazu("Anschrift", Anschrift);
        Dazu("Support (E-Mail)", SupportMail);
        Dazu("Webseite", Webseite);
        return angaben;
    }

    /// <summary>
    /// Lizenzordner im Programmordner – ohne Angabe im Ordner der laufenden Anwendung.
    /// </summary>
    public static string LizenzOrdner(string? programmOrdner = null) =>
        Path.Combine(programmOrdner ?? AppContext.BaseDirectory, LizenzOrdnerName);

    /// <summary>Pfad der Datei mit den Fremdlizenzen.</summary>
    public static string DrittanbieterDatei(string? programmOrdner = null) =>
        Path.Combine(LizenzOrdner(programmOrdner), DrittanbieterDateiName);

    /// <summary>Pfad der Datei mit den Lizenzbedingungen.</summary>
    public static string LizenzbedingungenDatei(string? programmOrdner = null) =>
        Path.Combine(LizenzOrdner(programmOrdner), LizenzbedingungenDateiName);
}
