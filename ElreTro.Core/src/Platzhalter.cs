using System.Globalization;
using System.Text.RegularExpressions;

namespace ElreTro.Core;

public sealed record PlatzhalterEintrag(string Text, string Name, string Beschreibung);

/// <summary>
/// Platzhalter-Ersetzung für Dateinamen und Muster. Geschweifte und eckige Klammern gelten gleich:
/// <c>{Name}</c> und <c>[Name]</c> werden gleich ersetzt; die eckige Form ist die Musterschreibweise.
/// </summary>
public static class Platzhalter
{
    /// <summary>
    /// The group excludes both kinds of bracket and is lazy, so "[a][b]" gives two matches and
    /// surrounding spaces are not part of the name; mixed pairs such as "{Name]" also match.
    /// </summary>
    static readonly Regex Treffer = new(@"[\[{]\s*([^\[\]{}]+?)\s*[\]}]", RegexOptions.Compiled);

    /// <summary>Alle Platzhalter mit ihren Werten – geschweift umschlossen. <paramref name="dateien"/> sind
    /// die Dateinamen des Belegs (ohne Pfad), leere werden übergangen.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Werte(Invoice rechnung, string? profilName,
        IEnumerable<string>? dateien = null)
    {
        // The German culture is fixed, so dates and amounts look the same whatever the machine
        // setting is, for example 119,00 €.
        var de = CultureInfo.GetCultureInfo("de-DE");
        // An unset date (default) gives an empty text instead of "01.01.0001".
        string Tag(DateTime d) => d == default ? "" : d.ToString("dd.MM.yyyy", de);
        return new Dictionary<string, string>
        {
            ["{Belegart}"] = rechnung.BelegartName,
            ["{Nummer}"] = rechnung.Nummer,
            ["{RG-Nr}"] = rechnung.Nummer,
            ["{Rechnungsnummer}"] = rechnung.Nummer,
            ["{Datum}"] = rechnung.Datum.ToString("dd.MM.yyyy", de),
            ["{Jahr}"] = rechnung.Datum.ToString("yyyy", de),
            ["{Kundennummer}"] = rechnung.KundenNummer ?? "",
            ["{Kunde}"] = rechnung.Kunde?.Name ?? "",
            ["{Auftragsnummer}"] = rechnung.AuftragsNummer ?? "",
            ["{Bestellreferenz}"] = rechnung.BestellReferenz ?? "",
            ["{Betrag}"] = rechnung.BruttoGesamt.ToString("N2", de) + " €",
            ["{Lieferdatum}"] = Tag(rechnung.LieferDatum),
            ["{Faellig}"] = Tag(rechnung.FaelligkeitsDatum),
            ["{Fällig}"] = Tag(rechnung.FaelligkeitsDatum),
            ["{Firma}"] = profilName ?? "",
            ["{Referenz}"] = rechnung.Referenz ?? "",
            ["{Profil}"] = profilName ?? "",
            ["{Mandant}"] = profilName ?? "",
            ["{Dateien}"] = string.Join(", ", (dateien ?? []).Where(d => !string.IsNullOrWhiteSpace(d))),
        }.ToList();
    }

    /// <summary>Alle Platzhalter im Muster werden durch ihren Wert ersetzt – geschweift UND eckig, Groß-/Kleinschreibung
    /// egal. Unbekannte Platzhalter bleiben stehen. <paramref name="kodiere"/> codiert den eingesetzten Wert vor dem
    /// Einsetzen.</summary>
    public static string Ersetze(string muster, Invoice rechnung, string? profilName,
        IEnumerable<string>? dateien = null, Func<string, string>? kodiere = null)
    {
        // Without an encoder the value is inserted unchanged.
        kodiere ??= w => w;
        // The keys lose their braces and compare case-insensitively, so "[kunde]" and "{KUNDE}"
        // both hit "Kunde".
        var werte = Werte(rechnung, profilName, dateien).ToDictionary(
            w => w.Key.Trim('{', '}'), w => w.Value, StringComparer.OrdinalIgnoreCase);
        // A name that is not known returns the match itself, so unknown placeholders stay in the
        // text unchanged.
        return Treffer.Replace(muster, m =>
            werte.TryGetValue(m.Groups[1].Value, out var wert) ? kodiere(wert) : m.Value);
    }

    /// <summary>Setzt eine gespeicherte Schreibweise um: Geschweifte Klammern der bekannten Platzhalter werden zur
    /// eckigen Musterschreibweise; dabei wird <c>Nummer</c> zu <c>RG-Nr</c> und <c>Faellig</c> zu <c>Fällig</c>.</summary>
    public static string NeueSchreibweise(string muster)
    {
        if (string.IsNullOrEmpty(muster))
            return muster ?? string.Empty;
        // The known names come from Werte over an empty invoice, so every new entry in Werte is
        // converted here automatically.
        var bekannt = Werte(new Invoice(), null, null).Select(w => w.Key.Trim('{', '}')).ToDictionary(
            n => n, n => n, StringComparer.OrdinalIgnoreCase);
        // Only the curly form is converted; patterns already in square brackets are left as they
        // are.
        return Regex.Replace(muster, @"\{\s*([^\[\]{}]+?)\s*\}", m =>
        {
            if (!bekannt.TryGetValue(m.Groups[1].Value, out var name))
                return m.Value;
            // "Nummer" and "Faellig" are mapped to the names shown in Liste, so converted patterns
            // match the display.
            if (name.Equals("Nummer", StringComparison.OrdinalIgnoreCase)) name = "RG-Nr";
            else if (name.Equals("Faellig", StringComparison.OrdinalIgnoreCase)) name = "Fällig";
            return "[" + name + "]";
        });
    }

    /// <summary>Enthält das Muster einen Rechnungsnummer-Platzhalter (geschweift oder eckig)?</summary>
    public static bool EnthaeltNummer(string muster)
        => !string.IsNullOrEmpty(muster)
           && Treffer.Matches(muster).Cast<Match>().Any(m =>
               m.Groups[1].Value.Equals("Nummer", StringComparison.OrdinalIgnoreCase)
               || m.Groups[1].Value.Equals("RG-Nr", StringComparison.OrdinalIgnoreCase)
               || m.Groups[1].Value.Equals("Rechnungsnummer", StringComparison.OrdinalIgnoreCase));

    /// <summary>Beispielbeleg für die Vorschau der Musterfelder.</summary>
    public static Invoice BeispielBeleg() => new()
    {
        Nummer = "RE-1001",
        Datum = new DateTime(2026, 9, 30),
        KundenNummer = "10001",
        AuftragsNummer = "4711",
        BestellReferenz = "Bestellung 815",
        LieferDatum = new DateTime(2026, 9, 28),
        FaelligkeitsDatum = new DateTime(2026, 10, 14),
        Kunde = { Name = "Beispiel GmbH" },
        Positionen = { new() { Bezeichnung = "Beispiel", Menge = 1, Einzelpreis = 100m, Steuersatz = 19 } },
    };

    /// <summary>Platzhalter-Liste für die sichtbare Musteranzeige – in Reihenfolge.</summary>
    public static IReadOnlyList<PlatzhalterEintrag> Liste { get; } =
    [
        new("[Belegart]", "Belegart", "„Rechnung“, „Gutschrift“ oder „Rechnungskorrektur“"),
        new("[RG-Nr]", "RG-Nr", "Rechnungsnummer (Pflicht im Dateinamen)"),
        new("[Datum]", "Datum", "Rechnungsdatum, z. B. 30.09.2026"),
        new("[Jahr]", "Jahr", "Jahr des Rechnungsdatums"),
        new("[Kunde]", "Kunde", "Name des Kunden"),
        new("[Kundennummer]", "Kundennummer", "Kundennummer vom Beleg"),
        new("[Auftragsnummer]", "Auftragsnummer", "„Auftrag Nr.“ vom Beleg"),
        new("[Bestellreferenz]", "Bestellreferenz", "Bestellung/Zeichen des Kunden"),
        new("[Betrag]", "Betrag", "Bruttobetrag, z. B. 119,00 €"),
        new("[Lieferdatum]", "Lieferdatum", "Liefer-/Leistungsdatum"),
        new("[Fällig]", "Fällig", "Fälligkeitsdatum"),
        new("[Firma]", "Firma", "Name der eigenen Firma"),
    ];

    /// <summary>Auswahl aus <see cref="Liste"/> (Rechnungsnummer, Kundennummer, Datum, Auftragsnummer,
    /// Bestellreferenz); bei <c>[RG-Nr]</c> mit kurzer Beschreibung.</summary>
    public static IReadOnlyList<PlatzhalterEintrag> ZweckListe { get; } =
        Liste.Where(p => p.Text is "[RG-Nr]" or "[Kundennummer]" or "[Datum]" or "[Auftragsnummer]"
                or "[Bestellreferenz]")
            .Select(p => p.Text == "[RG-Nr]" ? p with { Beschreibung = "Rechnungsnummer" } : p).ToList();
}
