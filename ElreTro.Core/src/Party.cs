namespace ElreTro.Core;

/// <summary>
/// Anschrift eines Beteiligten der Rechnung.
/// </summary>
public sealed class Party
{
    public string Name { get; set; } = string.Empty;
    public string Strasse { get; set; } = string.Empty;
    public string Adresszusatz { get; set; } = string.Empty;
    public string Plz { get; set; } = string.Empty;
    public string Ort { get; set; } = string.Empty;
    /// <summary>
    /// Country defaults to "DE" when none is given.
    /// </summary>
    public string Land { get; set; } = "DE";
}

/// <summary>
/// Skontobedingung: <paramref name="Prozent"/> bei Zahlung innerhalb von <paramref name="Tage"/> Tagen.
/// </summary>
public sealed record Skonto(int Tage, decimal Prozent);

/// <summary>
/// Zuschlag auf Belegebene mit Steuersatz.
/// </summary>
public sealed class Zuschlag
{
    public string Bezeichnung { get; set; } = string.Empty;
    public decimal Betrag { get; set; }
    public decimal Steuersatz { get; set; }
}

/// <summary>Abzug auf Belegebene mit Steuersatz.</summary>
public sealed class Abzug
{
    public string Bezeichnung { get; set; } = string.Empty;
    public decimal Betrag { get; set; }
    public decimal Steuersatz { get; set; }
}

/// <summary>Bereits geleistete Zahlung zur Rechnung.</summary>
public sealed class Vorauszahlung
{
    public string ReferenzNummer { get; set; } = string.Empty;
    public decimal Betrag { get; set; }
    public DateTime? Datum { get; set; }

    public string Zahlungsweg { get; set; } = string.Empty;
    /// <summary>
    /// Marks a payment whose gross amount was derived from a net value; Netto and Steuer then hold
    /// the parts, otherwise they may stay null.
    /// </summary>
    public bool AusNettoHochgerechnet { get; set; }

    public decimal? Netto { get; set; }
    public decimal? Steuer { get; set; }
}
