using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>
/// Eine automatisch erkannte Textzeile der Positionstabelle mit ihren
/// Koordinaten (Links, Rechts, Unten, Oben) und ihrer Rolle.
/// Seite: PDF-Seite der Zeile.
/// </summary>
public sealed record ZeilenStueck(
    int Seite,
    double Links,
    double Rechts,
    double Unten,
    double Oben,
    ZeilenRolle Rolle,
    string Text);

/// <summary>
/// Ein Positionsblock: eine Kopfzeile (Kopf) plus ihre Zeilen, dazu der
/// Betragsanker (Betrag) und eine optionale Warnung.
/// </summary>
public sealed record PositionsBlock(
    int Nummer,
    Markierung Kopf,
    IReadOnlyList<ZeilenStueck> Zeilen,
    Markierung Betrag,
    string Warnung)
{
    /// <summary>Der Block trägt eine nicht leere Warnung.</summary>
    public bool HatWarnung => Warnung.Length > 0;
    /// <summary>
    /// True if any line reaches outside the head band with one unit of tolerance, or sits on
    /// another page. For example, with Kopf.Y 500 and Hoehe 10, a line whose Unten is 509.5 counts,
    /// but one spanning 500.5 to 508 does not.
    /// </summary>
    public bool MehrZeilig => Zeilen.Any(z => z.Unten > Kopf.Y + Kopf.Hoehe - 1 || z.Oben < Kopf.Y + 1 || z.Seite != Kopf.Seite);
}

/// <summary>
/// Ein Luecken-Kandidat der Positionstabelle: eine Textluecke (Von bis Bis)
/// je Band (Unten bis Oben) und Seite.
/// </summary>
public sealed record TabellenGasse(int Seite, double Von, double Bis, double Unten, double Oben)
{
    /// <summary>Breite, unter der eine Gasse als eng gilt.</summary>
    public const double EngSchwelle = 9;
    /// <summary>
    /// The width is Bis minus Von, compared strictly. A gap from 100 to 108 (width 8) is narrow;
    /// one from 100 to 109 (width exactly 9) is not.
    /// </summary>
    public bool Eng => Bis - Von < EngSchwelle;
}

/// <summary>
/// Der automatische Weglass-Vorschlag: die vorgeschlagenen Zeilen samt ihren
/// erkannten Zeilenanfaengen.
/// </summary>
public sealed record WeglassVorschlag(
    int Position,
    IReadOnlyList<string> Anfaenge,
    IReadOnlyList<ZeilenStueck> Zeilen);

/// <summary>
/// Das Beleg-Tabellenbild: die automatischen Erkennungen - Spaltengassen,
/// Positionsblöcke, freie Zeilen und der Weglass-Vorschlag.
/// </summary>
public sealed record TabellenBild(
    IReadOnlyList<TabellenGasse> Gassen,
    IReadOnlyList<PositionsBlock> Positionen,
    IReadOnlyList<ZeilenStueck> Freie,
    WeglassVorschlag Vorschlag,
    bool LangtextAktiv)
{
    /// <summary>Die reinen Werte des Bilds als Tripel (Seite, Links, Rechts).</summary>
    public IReadOnlyList<(int Seite, double Links, double Rechts)> Werte { get; init; } =
        Array.Empty<(int Seite, double Links, double Rechts)>();

    /// <summary>Die Tabellen-Lücken aus der Gassen-Liste (Seite, Von, Bis), ohne Doppelte.</summary>
    public IReadOnlyList<(int Seite, double Links, double Rechts)> Luecken => Gassen
        .Select(g => (g.Seite, g.Von, g.Bis))
        .Distinct()
        .ToList();
}
