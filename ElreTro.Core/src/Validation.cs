using System;
using System.Collections.Generic;
using System.Linq;

namespace ElreTro.Core;

/// <summary>
/// QuellVerweis stays settable so a location can be attached after the message is created.
/// </summary>
public sealed class ValidierungsFehler(string meldung, string? quellVerweis = null)
{
    public string Meldung { get; } = meldung;
    public string? QuellVerweis { get; set; } = quellVerweis;

    public override string ToString() =>
        QuellVerweis is null ? Meldung : $"{Meldung} ({QuellVerweis})";
}

public sealed class ValidierungsErgebnis
{
    public List<ValidierungsFehler> Fehler { get; } = [];
    public List<ValidierungsFehler> Hinweise { get; } = [];
    /// <summary>
    /// Only errors decide validity; hints never make a document invalid.
    /// </summary>
    public bool IstGueltig => Fehler.Count == 0;
}

public static class RechnungsValidator
{
    /// <summary>
    /// Toleranz für Betragsvergleiche: Abweichungen bis 1 ct sind zulässig.
    /// </summary>
    public const decimal Toleranz = 0.01m;

    /// <summary>
    /// Zulässige Rundungsabweichung der Steuer je Zeile (Position, Zuschlag, Abzug)
    /// eines Steuersatzes: 0,5 ct.
    /// </summary>
    public const decimal SteuerRundungJeZeile = 0.005m;

    /// <summary>Obergrenze der zulässigen Rundungsabweichung der Steuer je Steuersatz: 1 €.</summary>
    public const decimal SteuerRundungHoechstens = 1.00m;

    /// <summary>Ab diesem Betrag gilt der Rundungsbetrag (BT-114) nicht mehr als Rundung.</summary>
    public const decimal RundungHoechstens = 1.00m;

    /// <summary>Wie <see cref="SteuerRundungFuer(Invoice, decimal)"/>, aber summiert über alle
    /// in der Rechnung vorkommenden USt-Sätze ungleich 0 – mindestens 1 ct.</summary>
    public static decimal SteuerRundungFuer(Invoice rechnung)
    {
        var sätze = rechnung.SteuerAufstellung()
            .Where(t => t.Satz != 0m)
            .ToList();
        // Sums the per-rate allowances; each addend is already at least 1 ct, so two rates with
        // one line each give 0.02.
        var steuerRundung = sätze.Sum(t => SteuerRundungFuer(rechnung, t.Satz));
        // Guarantees 1 ct even when every rate is zero and the sum is empty.
        return Math.Max(Toleranz, steuerRundung);
    }

    /// <summary>Zulässige Rundungsabweichung der Steuer zum <paramref name="satz" />: 0,5 ct je
    /// Position, Zuschlag und Abzug mit diesem Satz, mindestens 1 ct, höchstens 1 €.</summary>
    public static decimal SteuerRundungFuer(Invoice rechnung, decimal satz)
    {
        var zeilenMitSatz =
            rechnung.Positionen.Count(p => p.Steuersatz == satz) +
            rechnung.Zuschlaege.Count(z => z.Steuersatz == satz) +
            rechnung.Abzuege.Count(a => a.Steuersatz == satz);
        // Example: 3 lines at this rate give 3 × 0.005 = 0.015; one line gives 0.005, raised to
        // 0.01; 300 lines give 1.50, capped at 1.00.
        return Math.Clamp(zeilenMitSatz * SteuerRundungJeZeile,
            Toleranz, SteuerRundungHoechstens);
    }

    public static ValidierungsErgebnis Validiere(Invoice rechnung, Stammdaten stammdaten)
    {
        var ergebnis = ValidiereBeleg(rechnung);
        // Master-data violations count as hard errors, not hints.
        foreach (var verstoss in StammdatenValidator.Validate(stammdaten))
            ergebnis.Fehler.Add(new ValidierungsFehler(verstoss));
        return ergebnis;
    }

    /// <summary>
    /// Prüft den Beleg für sich (ohne Stammdaten) – auch für Aufrufer, die keine
    /// Stammdaten haben.
    /// </summary>
    public static ValidierungsErgebnis ValidiereBeleg(Invoice rechnung)
    {
        var ergebnis = new ValidierungsErgebnis();
        var f = ergebnis.Fehler;

        // Fremdwährung: das Programm stellt nur Euro-Belege aus (BT-5).
        if (!string.IsNullOrWhiteSpace(rechnung.FremdeWaehrung))
            f.Add(new ValidierungsFehler(
                $"Der Beleg ist in {rechnung.FremdeWaehrung.Trim()}, nicht in Euro. Das Programm erstellt E-Rechnungen nur in Euro – bitte diesen Beleg verwerfen und die Rechnung auf anderem Weg ausstellen (BT-5)."));
        if (string.IsNullOrWhiteSpace(rechnung.Nummer))
            f.Add(new ValidierungsFehler("Rechnungsnummer fehlt (BT-1)."));
        // default(DateTime) stands for a date that was not read.
        if (rechnung.Datum == default)
            f.Add(new ValidierungsFehler("Rechnungsdatum fehlt (BT-2)."));
        if (string.IsNullOrWhiteSpace(rechnung.Kunde.Name))
            f.Add(new ValidierungsFehler("Kundenname fehlt (BT-44/46)."));
        if (Laendercodes.IstUnbekannt(rechnung.Kunde.Land))
            f.Add(new ValidierungsFehler("Land des Kunden „" + rechnung.Kunde.Land.Trim() +
                "“ ist kein Ländercode (z. B. DE, AT, CH) (BT-55)."));
        if (rechnung.LieferanschriftWeichtAb && Laendercodes.IstUnbekannt(rechnung.Lieferanschrift.Land))
            f.Add(new ValidierungsFehler("Land der Lieferanschrift „" +
                rechnung.Lieferanschrift.Land.Trim() + "“ ist kein Ländercode " +
                "(z. B. DE, AT, CH) (BT-80)."));
        if (rechnung.Positionen.Count == 0)
            f.Add(new ValidierungsFehler("Rechnung enthält keine Positionen (BG-25)."));
        // An unset due date is skipped rather than compared against the invoice date.
        if (rechnung.FaelligkeitsDatum != default && rechnung.FaelligkeitsDatum < rechnung.Datum)
            f.Add(new ValidierungsFehler(
                $"Fälligkeitsdatum {rechnung.FaelligkeitsDatum:dd.MM.yyyy} liegt vor dem Rechnungsdatum (BT-9)."));

        // Belegart: eine Gutschrift sollte die Ausgangsrechnung referenzieren (BT-25) –
        // keine harte Fehlermeldung, aber ein Hinweis an den Bediener
        var bezeichnung = rechnung.Belegart == Belegart.Rechnungskorrektur
            ? "Rechnungskorrektur"
            : "Gutschrift";
        if (rechnung.Belegart == Belegart.Gutschrift && string.IsNullOrWhiteSpace(rechnung.Referenz))
            ergebnis.Hinweise.Add(new ValidierungsFehler(
                "Gutschrift ohne Referenz zur Originalrechnung (BT-25) – zulässig, wenn keine konkrete Ausgangsrechnung berichtigt wird (z. B. Bonus-/Provisionsgutschrift)."));

        // Eine Rechnungskorrektur berichtigt definitionsgemäß eine Rechnung (BT-25) –
        // fehlt die Referenz, gibt es einen Hinweis.
        if (rechnung.Belegart == Belegart.Rechnungskorrektur && string.IsNullOrWhiteSpace(rechnung.Referenz))
            ergebnis.Hinweise.Add(new ValidierungsFehler(
                "Rechnungskorrektur ohne Referenz zur Originalrechnung (BT-25) – bitte die berichtigte Rechnung prüfen."));

        // Reine Rechnung mit negativer Nettosumme: vermutlich falsche Belegart.
        if (rechnung.Belegart == Belegart.Rechnung && rechnung.NettoGesamt < 0m)
            f.Add(new ValidierungsFehler(
                "Rechnung mit negativer Summe – Belegart prüfen (Gutschrift referenzieren?)."));

        // Korrekturbeleg mit positiven Beträgen: Hinweis, der Beleg wird wie gedruckt übernommen.
        if (rechnung.IstKorrekturbeleg && rechnung.NettoGesamt > 0m)
            ergebnis.Hinweise.Add(new ValidierungsFehler($"{bezeichnung} mit positiven Beträgen – übernommen wie gedruckt."));

        // Gutschrift/Rechnungskorrektur mit Minus-Beträgen: in der E-Rechnung stehen die Beträge positiv.
        if (rechnung.GutschriftMitMinus)
            ergebnis.Hinweise.Add(new ValidierungsFehler(rechnung.Belegart == Belegart.Rechnungskorrektur
                    ? "Rechnungskorrektur mit Minus-Beträgen – in der E-Rechnung wird sie eine Gutschrift (381) mit positiven Beträgen, die Belegart trägt das Minus."
                    : "Gutschrift mit Minus-Beträgen – in der E-Rechnung stehen die Beträge positiv, die Belegart Gutschrift trägt das Minus."));

        foreach (var p in rechnung.Positionen.Where(p => string.IsNullOrWhiteSpace(p.Bezeichnung)))
            f.Add(new ValidierungsFehler($"Position {p.Position}: Bezeichnung fehlt (BT-153)."));

        foreach (var (satz, basis, steuer) in rechnung.SteuerAufstellung())
        {
            // Example: basis 100.05 at 19 gives 19.0095, rounded half away from zero to 19.01.
            var erwartet = decimal.Round(basis * satz / 100, 2, MidpointRounding.AwayFromZero);
            // Druckt der Beleg die Steuer zu diesem Satz aus, gilt die zeilenabhängige Rundung, sonst 1 ct.
            var satzRundung = rechnung.GedruckteSteuerJeSatz.ContainsKey(satz)
                ? SteuerRundungFuer(rechnung, satz)
                : Toleranz;
            if (Math.Abs(erwartet - steuer) > satzRundung)
                f.Add(new ValidierungsFehler(
                    $"USt {satz:0.##}%: Steuer {steuer:C} passt nicht zu Basis {basis:C} (erwartet {erwartet:C})."));
        }

        // EN-16931-Steuerkategorie-Regeln
        foreach (var regelverletzung in SteuerkategorieRegeln.Pruefe(rechnung))
            f.Add(new ValidierungsFehler(regelverletzung));

        // Rundungsbetrag ab 1 € ist keine Rundung mehr
        if (Math.Abs(rechnung.Rundungsbetrag) >= RundungHoechstens)
            f.Add(new ValidierungsFehler(
                $"Rundungsbetrag {rechnung.Rundungsbetrag:C} ist zu groß für eine Rundung (BT-114) – bitte die Summen prüfen."));

        // Vorauszahlungen dürfen den Bruttobetrag (mit Rundung) nicht übersteigen.
        if (rechnung.BereitsGezahltGesamt > 0m
            && rechnung.BereitsGezahltGesamt > rechnung.BruttoMitRundung + Toleranz)
            f.Add(new ValidierungsFehler(
                $"Vorauszahlungen {rechnung.BereitsGezahltGesamt:C} uebersteigen den Bruttobetrag {rechnung.BruttoGesamt:C} (BT-113 > BT-112)."));

        return ergebnis;
    }
}
