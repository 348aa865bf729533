namespace ElreTro.Betrieb;

/// <summary>Was die Prüfansicht für die offenen Angaben braucht.</summary>
public interface IZuKlaerenQuelle
{
    /// <summary>Vermerkt, dass zu dem genannten Angebot keine Angabe gemacht wird.</summary>
    string? KeineAngabe(WartenderBeleg beleg, AngabenAngebot angebot) => "Nicht möglich.";
}
