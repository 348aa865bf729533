using System.Xml.Schema;

using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Steuerzeile einer E-Rechnung — eine Kategorie/Satz-Gruppe des
/// Belegs. <c>Befreiungsgrund</c> ist der Text der Befreiung, falls
/// vorhanden (<see cref="MitBefreiungsgrund"/> meldet, ob überhaupt eine
/// Befreiung im Beleg steht).
/// </summary>
public sealed record ERechnungSteuer(
    string Kategorie,
    decimal Satz,
    decimal Basis,
    decimal Betrag,
    string Befreiungsgrund,
    // Die Befreiung ist nur über den Code angegeben, ohne Text.
    bool MitBefreiungsCode)
{
    /// <summary>Der Beleg trägt einen Befreiungstext oder einen Befreiungscode.</summary>
    public bool MitBefreiungsgrund => !string.IsNullOrWhiteSpace(Befreiungsgrund) || MitBefreiungsCode;
}

/// <summary>
/// Eine Position einer E-Rechnung: Kategorie-Code, Nettobetrag
/// (<paramref name="Netto"/>, falls angegeben) und Menge.
/// </summary>
public sealed record ERechnungPosition(string Kategorie, decimal? Netto, decimal Menge);

/// <summary>
/// Lesen einer E-Rechnungs-XML als Soll-Beleg.
/// </summary>
public static class ERechnungLeser
{
    /// <summary>
    /// Der Soll-Beleg aus der E-Rechnungs-XML, oder <c>null</c>, wenn sie
    /// nicht lesbar ist.
    /// </summary>
    public static SollBeleg? AlsSoll(byte[] xml, string quelle)
    {
        ERechnungInhalt? rg;
        try
        {
            rg = ERechnungXml.Standard.Lese(xml);
        }
        catch (Exception ex)
        {
            // Any exception while reading is logged with its type and message and turned into
            // null, so callers treat unreadable and empty XML alike.
            Protokoll.Warnung($"E-Rechnungs-XML nicht lesbar: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
        // The reader may return null without throwing; no expected document is built then.
        if (rg is null)
            return null;
        var st = rg.Steuern;
        // Net and tax are summed over the tax lines; only when there are no tax lines at all do
        // the document-level totals apply, so an empty list never yields a zero net.
        var netto = st.Sum(t => t.Basis);
        var steuer = st.Sum(t => t.Betrag);

        return new SollBeleg
        {
            Nummer = rg.Nummer,
            Datum = rg.Datum,
            Kunde = rg.Kaeufer?.Name,
            Netto = st.Count > 0 ? netto : rg.SteuerBasisSumme,
            Steuer = st.Count > 0 ? steuer : rg.SteuerSumme,
            Brutto = rg.Brutto,
            Positionen = rg.Positionen.Count,
            AbsenderName = rg.Verkaeufer?.Name,
            AbsenderPlz = rg.Verkaeufer?.Plz,
            AbsenderOrt = rg.Verkaeufer?.Ort,
            AbsenderUStIdNr = rg.VerkaeuferSteuerNummern.Where(r => r.Name == "VA").Select(r => r.Nummer).FirstOrDefault(),
            // Die erste IBAN des Belegs.
            AbsenderIban = rg.Ibans.Count > 0 ? rg.Ibans[0] : null,
            Lieferanschrift = Lieferanschrift(rg),
            Quelle = quelle,
        };
    }

    /// <summary>
    /// Die Belegart einer E-Rechnungs-XML, oder <c>null</c>, wenn sie
    /// nicht lesbar ist.
    /// </summary>
    public static Belegart? BelegartVon(byte[] xml)
    {
        try
        {
            // A null result from the reader also gives a null document type.
            var rg = ERechnungXml.Standard.Lese(xml);
            return rg?.Belegart;
        }
        catch (Exception ex)
        {
            Protokoll.Warnung($"E-Rechnungs-XML (Belegart) nicht lesbar: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    private static SollAnschrift Lieferanschrift(ERechnungInhalt d)
    {
        // The parties are mapped onto an Invoice only to reuse its LieferanschriftWeichtAb
        // comparison; missing parties become empty strings there.
        var rechnung = new Invoice
        {
            Kunde = P(d.Kaeufer),
            Lieferanschrift = P(d.Lieferanschrift),
        };
        // A delivery address equal to the customer yields an empty address, so only a differing
        // delivery address reaches the expected document.
        if (d.Lieferanschrift is null || !rechnung.LieferanschriftWeichtAb)
            return new SollAnschrift();
        // The null-forgiving operator holds because P always returns a new Party, even for a
        // missing party.
        var party = rechnung.Lieferanschrift!;
        return new SollAnschrift
        {
            Name = party.Name,
            Strasse = party.Strasse,
            Plz = party.Plz,
            Ort = party.Ort,
        };

        static Party P(ERechnungPartei? p) => new()
        {
            Name = p?.Name ?? string.Empty,
            Strasse = p?.Strasse ?? string.Empty,
            Plz = p?.Plz ?? string.Empty,
            Ort = p?.Ort ?? string.Empty,
        };
    }
}
