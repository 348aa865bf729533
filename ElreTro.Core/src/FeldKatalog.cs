namespace ElreTro.Core;

/// <summary>
/// Die Felder des Datenblatts mit ihrer BT-Nummer, Bezeichnung, Pflicht und ihrem typischen Vorkommen im PDF.
/// </summary>
public static class FeldKatalog
{
    /// <summary>
    /// Immutable description of one field; the instances are shared through the static Felder list.
    /// </summary>
    public sealed class FeldInfo(
        string schluessel,
        string bt,
        string bezeichnung,
        bool pflicht,
        bool typischImPdf,
        bool nurXRechnung = false)
    {
        /// <summary>Schlüssel des Feldes.</summary>
        public string Schluessel { get; } = schluessel;
        /// <summary>BT-Nummer des Feldes.</summary>
        public string Bt { get; } = bt;
        /// <summary>Bezeichnung im Programm.</summary>
        public string Bezeichnung { get; } = bezeichnung;
        /// <summary>Pflichtfeld im Datenblatt.</summary>
        public bool Pflicht { get; } = pflicht;
        /// <summary>Steht typischerweise im gedruckten Beleg.</summary>
        public bool TypischImPdf { get; } = typischImPdf;
        /// <summary>Nur für XRechnung gefordert.</summary>
        public bool NurXRechnung { get; } = nurXRechnung;
    }

    /// <summary>
    /// Alle Felder in der Reihenfolge des Datenblatts.
    /// </summary>
    public static readonly IReadOnlyList<FeldInfo> Felder =
    [
        new("Belegnummer", "BT-1", "Rechnungsnummer", true, true),
        new("Belegdatum", "BT-2", "Rechnungsdatum", true, true),
        new("Referenz", "BT-25", "Referenz (bei Gutschrift)", false, true),

        new("Kundenname", "BT-44", "Empfänger-Name", true, true),
        new("Kundenstrasse", "BT-50", "Empfänger-Straße", false, true),
        new("KundenPlzOrt", "BT-53", "Empfänger-PLZ/Ort", false, true),

        new("Positionen", "BT-106/126", "Positionen (Menge, EP, Preis)", true, true),
        new("NettoSumme", "BT-106", "Summe netto", true, true),
        new("SteuerSumme", "BT-110", "Summe USt", true, true),
        new("Steuersatz", "BT-152", "Steuersatz", true, true),
        new("BruttoSumme", "BT-112", "Summe brutto", true, true),
        new("Waehrung", "BT-5", "Währung", true, false),

        new("LeitwegId", "BT-10", "Leitweg-ID", false, false, true),

        new("Iban", "BT-84", "IBAN", true, false),

        new("UStIdNr", "BT-31", "USt-IdNr.", true, false),
    ];

    /// <summary>Die Pflichtfelder für das Zielformat.</summary>
    public static IReadOnlyList<FeldInfo> Pflichtfelder(ZugferdFormat format) =>
        Felder.Where(f => f.Pflicht || (f.NurXRechnung && format != ZugferdFormat.ZugferdEn16931)).ToList();

    /// <summary>
    /// Case-insensitive lookup by key; returns null for an unknown key. If keys repeated, the first
    /// in list order would win.
    /// </summary>
    public static FeldInfo? Feld(string schluessel) =>
        Felder.FirstOrDefault(f => string.Equals(f.Schluessel, schluessel, StringComparison.OrdinalIgnoreCase));
}
