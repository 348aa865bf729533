namespace ElreTro.Core;

/// <summary>
/// Die fachlichen Regeln zwischen der Steuerkategorie und den anderen Rechnungsfeldern: Wann greift sie, in welchem
/// Land endet der Kauf – und was genügt für das Lieferdatum (BT-72/BT-73/BT-74). Die Oberfläche liest sie ab und
/// unterstreicht das Feld bzw. blendet den passenden Hinweis ein.
/// </summary>
public static class SteuerkategorieRegeln
{
    /// <summary>
    /// Gilt für den Beleg oder einzelne Positionen die innergemeinschaftliche Lieferung?
    /// </summary>
    public static bool IstInnergemeinschaftlich(Invoice rechnung) =>
        rechnung.Kategorien().Contains(Steuerkategorie.InnergemeinschaftlicheLieferung);

    /// <summary>
    /// Das Land, an dem der Verkauf endet: das Land der abweichenden Lieferanschrift, sonst das Kundenland – aber nur
    /// wenn es wirklich vom eigenen Land abweicht (ein leeres Land zählt nicht). Sonst <c>null</c>.
    /// </summary>
    public static string? Lieferland(Invoice rechnung, string? verkaeuferLand)
    {
        // A missing seller country becomes an empty string, so any non-blank customer country then
        // counts as foreign.
        var eigenes = (verkaeuferLand ?? string.Empty).Trim();
        // Comparison trims and ignores case, so " de" equals "DE"; a blank country never counts as
        // different.
        bool anderesLand(string? land) => !string.IsNullOrWhiteSpace(land) && !string.Equals(land.Trim(), eigenes, StringComparison.OrdinalIgnoreCase);
        // A deviating delivery address wins only if its own country differs; otherwise the
        // customer country decides.
        if (rechnung.LieferanschriftWeichtAb && anderesLand(rechnung.Lieferanschrift.Land))
            return rechnung.Lieferanschrift.Land.Trim().ToUpperInvariant();
        if (!anderesLand(rechnung.Kunde.Land)) return null;

        // Returned upper-cased and trimmed so callers such as Laendercodes.IstEu can compare it
        // directly.
        return rechnung.Kunde.Land.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Ausfuhr ohne Drittland: der Beleg führt eine Ausfuhr, aber das Lieferland weicht nicht vom eigenen Land ab
    /// oder liegt in der EU.
    /// </summary>
    public static bool AusfuhrOhneDrittland(Invoice rechnung, string? verkaeuferLand) =>
        rechnung.Kategorien().Contains(Steuerkategorie.Ausfuhr)
        && (Lieferland(rechnung, verkaeuferLand) is not { } land || Laendercodes.IstEu(land));

    /// <summary>
    /// Gibt es irgendein Lieferdatum (BT-72) oder ein Ende des Leistungszeitraums (BT-74)? Die Lieferanschrift allein
    /// genügt nicht.
    /// </summary>
    public static bool HatLieferdatum(Invoice rechnung) =>
        rechnung.LieferDatum != default || rechnung.LeistungBis != default;

    /// <summary>
    /// Die Positionen ohne eigene Steuerart, Zuschläge und Abzüge, die normal besteuert mit 0 % in der Rechnung
    /// stehen – besser mit einer Steuerart ohne Umsatzsteuer deklariert.
    /// </summary>
    public static IReadOnlyList<string> OffeneNullProzent(Invoice rechnung) =>
        rechnung.Positionen.Where(p => p.Steuerkategorie is null && rechnung.KategorieVon(p) == Steuerkategorie.Standard && p.Steuersatz == 0m)
            .Select(p => "Position " + p.Position)
            .Concat(rechnung.Zuschlaege.Where(z => z.Steuersatz == 0m && rechnung.KategorieFuerBelegebene(0m) == Steuerkategorie.Standard).Select(z => "Zuschlag „" + z.Bezeichnung + "“"))
            .Concat(rechnung.Abzuege.Where(a => a.Steuersatz == 0m && rechnung.KategorieFuerBelegebene(0m) == Steuerkategorie.Standard).Select(a => "Abzug „" + a.Bezeichnung + "“"))
            .ToList();

    /// <summary>
    /// Widersprüche zwischen der Steuerkategorie und den Sätzen: ohne Umsatzsteuer muss der Satz 0 sein, eine
    /// ausdrücklich normal besteuerte Position braucht einen Satz; Kleinunternehmer und „nicht steuerbar" gelten nur
    /// für den ganzen Beleg, und Nullsatz (Z) schließt den Befreiungsgrund aus (BR-Z-10). Leere Liste = alles stimmig.
    /// </summary>
    public static List<string> Pruefe(Invoice rechnung)
    {
        var fehler = new List<string>();
        foreach (var position in rechnung.Positionen)
        {
            // The effective category falls back to the document category when the line has none of
            // its own.
            var kategorie = rechnung.KategorieVon(position);
            // A line category different from the document is an error only when either side is
            // document-only (small business or not taxable); mixing other categories is allowed.
            if (position.Steuerkategorie is { } zeile && zeile != rechnung.Steuerkategorie
                && !(SteuerkategorieText.JePositionErlaubt(zeile) && SteuerkategorieText.JePositionErlaubt(rechnung.Steuerkategorie)))
                fehler.Add($"Position {position.Position}: „{SteuerkategorieText.Anzeige(zeile)}“ neben „{SteuerkategorieText.Anzeige(rechnung.Steuerkategorie)}“ "
                    + "ist nicht möglich – das gilt nur für den ganzen Beleg (BR-O-11).");
            // Any non-standard category needs a 0 % rate; the rule id is built from the tax code,
            // with K mapped to IC, e.g. Ausfuhr gives BR-G-05.
            if (kategorie != Steuerkategorie.Standard && position.Steuersatz != 0m)
                fehler.Add($"Position {position.Position}: {SteuerkategorieText.Anzeige(kategorie)} mit {position.Steuersatz:0.##} % – ohne Umsatzsteuer "
                    + $"muss der Satz 0 sein (BR-{(SteuerkategorieText.Code(kategorie) == "K" ? "IC" : SteuerkategorieText.Code(kategorie))}-05).");
            else if (kategorie == Steuerkategorie.Standard && position.Steuersatz == 0m && position.Steuerkategorie == Steuerkategorie.Standard)
                fehler.Add("Position " + position.Position + ": normal besteuert mit 0 % – bitte den Steuersatz oder die Steuerart angeben (BR-S-05).");
        }
        if (rechnung.Steuerkategorie == Steuerkategorie.Nullsatz && !string.IsNullOrWhiteSpace(rechnung.Befreiungsgrund))
            fehler.Add("Nullsatz (Z) ist keine Steuerbefreiung – die E-Rechnung darf keinen Befreiungsgrund tragen (BR-Z-10). "
                + "Bitte den Befreiungsgrund leer lassen oder eine Steuerart ohne Umsatzsteuer wählen.");
        // On small-business or not-taxable documents every surcharge and deduction must also carry
        // 0 %.
        if (!SteuerkategorieText.JePositionErlaubt(rechnung.Steuerkategorie))
            foreach (var (art, bezeichnung, satz) in rechnung.Zuschlaege.Select(z => ("Zuschlag", z.Bezeichnung, z.Steuersatz))
                .Concat(rechnung.Abzuege.Select(a => ("Abzug", a.Bezeichnung, a.Steuersatz)))
                .Where(w => w.Steuersatz != 0m))
                fehler.Add($"{art} „{bezeichnung}“ mit {satz:0.##} % auf einem Beleg „{SteuerkategorieText.Anzeige(rechnung.Steuerkategorie)}“ – "
                    + "ohne Umsatzsteuer muss der Satz 0 sein (" + (rechnung.Steuerkategorie == Steuerkategorie.NichtSteuerbar ? "BR-O-11" : "§ 19 UStG, BR-E-05") + ").");
        // Distinct removes repeated messages, e.g. two lines with the same position number and
        // identical problem.
        return fehler.Distinct().ToList();
    }
}
