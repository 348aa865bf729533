namespace ElreTro.Core;

/// <summary>
/// Ein Kunde aus kunden.json. Die Eigenschaftsnamen sind zugleich die Verweise der Fixwerte
/// (<see cref="FixwertAufloeser"/> liest sie per Name), deshalb bleiben sie, wie sie sind.
/// </summary>
public sealed class Kunde
{
    public string Name { get; set; } = string.Empty;

    /// <summary>Weitere Schreibweisen des Namens, unter denen der Kunde auf Belegen steht.</summary>
    public List<string> Aliase { get; set; } = new();

    public string Kundennummer { get; set; } = string.Empty;

    /// <summary>Unsere Lieferantennummer beim Kunden.</summary>
    public string Lieferantennummer { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;
    public string LeitwegId { get; set; } = string.Empty;

    /// <summary>Leer bedeutet Deutschland.</summary>
    public string Land { get; set; } = string.Empty;

    public string UStIdNr { get; set; } = string.Empty;
    public string Strasse { get; set; } = string.Empty;
    public string Plz { get; set; } = string.Empty;
    public string Ort { get; set; } = string.Empty;
    public string MandatsReferenz { get; set; } = string.Empty;
    public DateTime? MandatsDatum { get; set; }
    public string Iban { get; set; } = string.Empty;
    public Lastschriftart Lastschriftart { get; set; }
    public Steuerkategorie Steuerkategorie { get; set; }

    /// <summary>Für diesen Kunden keinen Bezahl-Code auf die Rechnung drucken.</summary>
    public bool OhneBezahlCode { get; set; }
}
