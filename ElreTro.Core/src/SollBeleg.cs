/*
 * Plain data holders for a document's expected values: SollBeleg carries header, amount, date,
 * payment and sender fields, and nests a SollAnschrift for the delivery address and a list of
 * SollPosition for line items. Nothing is computed here; every value is a settable property.
 */
using System;
using System.Collections.Generic;

namespace ElreTro.Core;

/// <summary>Soll-Werte eines Belegs; null = keine Angabe.</summary>
public sealed class SollBeleg
{
    public string? Nummer { get; set; }
    public DateTime? Datum { get; set; }
    public string? Kunde { get; set; }
    public decimal? Netto { get; set; }
    public decimal? Steuer { get; set; }
    public decimal? Brutto { get; set; }
    public int? Positionen { get; set; }
    public Steuerkategorie? Steuerkategorie { get; set; }
    public DateTime? LieferDatum { get; set; }
    public DateTime? LeistungVon { get; set; }
    public DateTime? LeistungBis { get; set; }
    public DateTime? Faellig { get; set; }
    public string? BestellReferenz { get; set; }
    public string? KundenNummer { get; set; }
    public Zahlungsart? Zahlungsart { get; set; }
    public bool? Skonto { get; set; }
    public decimal? Zuschlaege { get; set; }
    public decimal? Abzuege { get; set; }
    public decimal? Vorauszahlung { get; set; }
    public decimal? Zahlbetrag { get; set; }
    public List<decimal>? Steuersaetze { get; set; }
    public SollAnschrift? Lieferanschrift { get; set; }
    public List<SollPosition>? Posten { get; set; }
    public string? AbsenderName { get; set; }
    public string? AbsenderPlz { get; set; }
    public string? AbsenderOrt { get; set; }
    public string? AbsenderUStIdNr { get; set; }
    public string? AbsenderIban { get; set; }
    /// <summary>
    /// Quelle is the one SollBeleg property that is not nullable; it starts as an empty string.
    /// </summary>
    public string Quelle { get; set; } = string.Empty;
}

public sealed class SollPosition
{
    /// <summary>
    /// Every SollPosition field is nullable, so a position can state just some values, for example
    /// only Gesamt and Text.
    /// </summary>
    public decimal? Menge { get; set; }
    public string? Einheit { get; set; }
    public decimal? Einzelpreis { get; set; }
    public decimal? Listenpreis { get; set; }
    public decimal? Rabatt { get; set; }
    public decimal? Gesamt { get; set; }
    public decimal? Steuersatz { get; set; }
    public string? Text { get; set; }
    public string? Langtext { get; set; }
}

public sealed class SollAnschrift
{
    /// <summary>
    /// Unlike the nullable fields above, the address parts default to an empty string, so an
    /// unstated part reads as "" rather than null.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Strasse { get; set; } = string.Empty;
    public string Plz { get; set; } = string.Empty;
    public string Ort { get; set; } = string.Empty;
}
