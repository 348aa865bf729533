namespace ElreTro.Pdf;

/// <summary>
///      Zu- bzw. Abschlag einer E-Rechnungs-Position oder des Gesamtbelegs.
///      </summary>
/// <param name="IstZuschlag">Gibt an, ob es sich um einen Zuschlag (true) oder Abschlag (false) handelt.</param>
/// <param name="Grund">Grund des Zu- oder Abschlags.</param>
/// <param name="Betrag">Betrag.</param>
public sealed record ERechnungBelegZuAbschlag(bool IstZuschlag, string Grund, decimal Betrag);
