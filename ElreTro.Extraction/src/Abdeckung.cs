namespace ElreTro.Extraction;

using ElreTro.Core;

/// <summary>
/// Was bietet ein Satz Belege: Rechnung, Gutschrift, Abschlag,
/// mehrseitig, Zu-/Abschlag, mehrere Sätze, Langtext, Position ohne Preis,
/// Lastschrift, bereits bezahlt? Ein Punkt ohne Beleg folgt mit der Bitte,
/// einen solchen Beleg mitzudrucken.
/// </summary>
public static class Abdeckung
{
    public static IReadOnlyList<AbdeckungsPunkt> Bewerte(
        IEnumerable<(Invoice Beleg, int Seiten)> belege)
    {
        // The input is materialized once so every feature below counts over the same list without
        // enumerating the source again.
        var liste = belege.ToList();

        // Counts the documents that show a feature; a document may count toward several features
        // at once.
        int Zaehle(Func<Invoice, int, bool> merkmal) =>
            liste.Count(b => merkmal(b.Beleg, b.Seiten));

        // Shared hint for every missing case; only the multi-page entry adds its own detail about
        // a page break in the item table.
        const string Fehlt = "noch kein Beleg dabei. Erzeugt Ihre WaWi so etwas, bitte einen mitdrucken";

        return new List<AbdeckungsPunkt>
        {
            new("Rechnung", Zaehle((r, _) => r.Belegart == Belegart.Rechnung), Fehlt),
            new("Gutschrift", Zaehle((r, _) => r.Belegart == Belegart.Gutschrift), Fehlt),
            new("Abschlags-/Schlussrechnung", Zaehle((r, _) => r.Vorauszahlungen.Count > 0), Fehlt),
            new("Mehrseitiger Beleg", Zaehle((_, s) => s > 1),
                "noch kein Beleg dabei. Erzeugt Ihre WaWi so etwas, bitte einen mitdrucken (Seitenumbruch in der Positionstabelle)"),
            new("Rabatt oder Zuschlag", Zaehle((r, _) =>
                r.Zuschlaege.Count > 0 || r.Abzuege.Count > 0 ||
                r.Positionen.Any(p => p.PositionsNetto < 0)), Fehlt),
            new("Mehrere Steuersätze",
                Zaehle((r, _) => r.Positionen.Select(p => p.Steuersatz).Distinct().Count() > 1), Fehlt),
            new("Position mit Langtext", Zaehle((r, _) =>
                r.Positionen.Any(p => !string.IsNullOrWhiteSpace(p.Beschreibung))), Fehlt),
            new("Position ohne Preis", Zaehle((r, _) =>
                r.Positionen.Any(p => p.PositionsNetto == 0)), Fehlt),
            new("Lastschrift", Zaehle((r, _) => r.Zahlungsart == Zahlungsart.Lastschrift), Fehlt),
            new("Bereits bezahlt", Zaehle((r, _) => r.Zahlungsart == Zahlungsart.BereitsBezahlt), Fehlt),
        };
    }
}

/// <summary>Ein Punkt der Merkliste: welcher Fall geprüft wird, wie viele Belege ihn zeigen und welcher Hinweis erscheint, wenn keiner dabei ist.</summary>
public sealed record AbdeckungsPunkt(string Merkmal, int Anzahl, string Hinweis)
{
    public bool Gesehen => Anzahl > 0;

    /// <summary>
    /// Singular "Beleg" only for exactly one document; unseen features show the hint instead of a
    /// count.
    /// </summary>
    public string Text => Gesehen
        ? $"✓ {Merkmal} ({Anzahl} {(Anzahl == 1 ? "Beleg" : "Belege")})"
        : $"○ {Merkmal} – {Hinweis}";
}
