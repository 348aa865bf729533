namespace ElreTro.Pdf;

/// <summary>
///      Rechnungsposition einer eingebetteten E-Rechnung, Werte unveraendert aus dem EN16931-Kern.
/// </summary>
public sealed record ERechnungBelegPosition
{
    /// <summary>
    ///      Nr.
    ///      </summary>
    public string Nr { get; init; } = string.Empty;

    /// <summary>
    ///      Bezeichnung.
    ///      </summary>
    public string Bezeichnung { get; init; } = string.Empty;

    /// <summary>
    ///      Beschreibung.
    ///      </summary>
    public string Beschreibung { get; init; } = string.Empty;

    /// <summary>
    ///      Artikelnummer.
    ///      </summary>
    public string Artikelnummer { get; init; } = string.Empty;

    /// <summary>
    ///      Menge.
    ///      </summary>
    public decimal? Menge { get; init; }

    /// <summary>
    ///      Einheit.
    ///      </summary>
    public string Einheit { get; init; } = string.Empty;

    /// <summary>
    ///      Einzelpreis.
    ///      </summary>
    public decimal? Einzelpreis { get; init; }

    /// <summary>Listenpreis (BT-148) als Gegenstück zum Einzelpreis (BT-146).</summary>
    public decimal? Listenpreis { get; init; }

    /// <summary>
    ///      Betrag.
    ///      </summary>
    public decimal? Betrag { get; init; }

    /// <summary>
    ///      Kategorie.
    ///      </summary>
    public string Kategorie { get; init; } = string.Empty;

    /// <summary>
    ///      Steuersatz.
    ///      </summary>
    public decimal? Steuersatz { get; init; }

    /// <summary>
    ///      Zu-/Abschlaege.
    ///      </summary>
    public IReadOnlyList<ERechnungBelegZuAbschlag> ZuAbschlaege { get; init; } = [];
}
