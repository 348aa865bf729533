using ElreTro.Core;
using ElreTro.Extraction;

namespace ElreTro.Betrieb;

/// <summary>Ergebnis der Prüfung eines Belegs: die Verarbeitung samt Validierung und
/// Nachfragen.</summary>
public sealed class PruefErgebnis
{
    /// <summary>
    /// Path of the checked invoice PDF, copied unchanged from the argument.
    /// </summary>
    public string EingangsPdf { get; init; } = string.Empty;
    public string LayoutName { get; init; } = string.Empty;

    /// <summary>Das Ergebnis des Verarbeitungskerns.</summary>
    public VerarbeitungsErgebnis? Ergebnis { get; init; }

    /// <summary>Die Ähnlichkeit des verwendeten Layouts – Ergebnis des Abgleichs.</summary>
    public double MatchAehnlichkeit { get; init; }

    /// <summary>Erfolg bedeutet: auswertbare Verarbeitung mit gültiger Prüfung und ohne
    /// offene Nachfragen.</summary>
    public bool Erfolg => Ergebnis is { Validierung.IstGueltig: true } && Ergebnis.Nachfragen.Count == 0;

    /// <summary>
    /// Exclusion reason first, then a rejected own-company layout, else no match; empty means a
    /// layout matched.
    /// </summary>
    public string Hinweis { get; init; } = string.Empty;

    /// <summary>Vorschlag eines neuen Rechnungsmusters, noch nicht in die Datenbank
    /// geschrieben. Fehlt, wenn ein vorhandenes Muster passte.</summary>
    public RechnungTemplate? AnlernVorschlag { get; init; }
}

/// <summary>
/// Die Prüfung eines Belegs: die eingehende Rechnung lesen und einen Bericht liefern
/// (Auslesung, Ähnlichkeit des Layouts, Anlernvorschlag oder Grund der Ablehnung).
/// </summary>
public sealed class PruefDienst
{
    /// <summary>
    /// Opens the template store for the run only; store and label lexicon are disposed before the
    /// report is returned.
    /// </summary>
    public static PruefErgebnis Pruefe(Arbeitsumgebung umgebung, string pdf, string dbPfad, bool langtext = false, Absender? absender = null)
    {
        using var store = new SqliteTemplateStore(dbPfad, RechnungTemplate.BekannteFormatVersion, null, null, umgebung);
        // Keeps the store's label lexicon in force while the receipt is processed; disposing the
        // handle ends it.
        using var _ = LabelLexikon.AusStore(store).Gilt();
        var verarbeiter = new BelegVerarbeiter(store, null, langtext, absender);
        var (ergebnis, vorschlag) = verarbeiter.Verarbeite(pdf, "Standardlayout");
        // Read right after processing, so the exclusion belongs to this receipt.
        var ausschluss = verarbeiter.LetzterAusschluss;
        return new PruefErgebnis
        {
            EingangsPdf = pdf,
            Ergebnis = ergebnis,
            AnlernVorschlag = ergebnis is null ? vorschlag : null,
            LayoutName = ergebnis?.VerwendetesTemplate?.Name ?? string.Empty,
            MatchAehnlichkeit = ergebnis?.MatchAehnlichkeit ?? 0.0,
            Hinweis = ausschluss is not null
                ? $"Keine E-Rechnung: {ausschluss.Grund}"
                : (verarbeiter.AbgewieseneVorlage is { } abgewiesen
                    ? $"Layout wie „{abgewiesen}“, aber ohne USt-IdNr./IBAN/Steuernummer der eigenen Firma – vermutlich kein eigener Beleg."
                    : (ergebnis is null ? "Kein passendes Layout gelernt - erst anlernen, dann erneut pruefen." : "")),
        };
    }
}
