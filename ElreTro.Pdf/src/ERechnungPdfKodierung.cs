/*
 * Two immutable records hold EN16931 invoice data: a tax breakdown and payment details. Each keeps
 * its values in readonly fields exposed through get/init properties, so values are set only in a
 * constructor or an object initializer; a with expression yields a changed copy. The tax record
 * takes all five values positionally and can be deconstructed back into them, while the payment
 * record starts every field as an empty string.
 */
namespace ElreTro.Pdf;

/// <summary>
/// Steueraufschlüsselung einer E-Rechnung (EN16931 BG-23): Kategorie, Satz, Basis, Betrag und Befreiungsgrund.
/// </summary>
public sealed record ERechnungBelegSteuer
{
    private readonly string kategorie;
    /// <summary>
    /// Rate, base and amount are nullable, so a value passed as null stays null rather than
    /// becoming zero.
    /// </summary>
    private readonly decimal? satz;
    private readonly decimal? basis;
    private readonly decimal? betrag;
    private readonly string befreiungsgrund;
    /// <summary>
    /// Stores each argument as given, without checks or conversion.
    /// </summary>
    public ERechnungBelegSteuer(string Kategorie, decimal? Satz, decimal?  Basis, decimal? Betrag, string Befreiungsgrund)
    {
        kategorie = Kategorie;
        satz = Satz;
        basis = Basis;
        betrag = Betrag;
        befreiungsgrund = Befreiungsgrund;
    }
public string Kategorie
{
    get => kategorie;
    init => kategorie = value;
}
public decimal? Satz
{
    get => satz;
    init => satz = value;
}
public decimal? Basis
{
    get => basis;
    init => basis = value;
}
public decimal? Betrag
{
    get => betrag;
    init => betrag = value;
}
public string Befreiungsgrund
{
    get => befreiungsgrund;
    init => befreiungsgrund = value;
}
/// <summary>
/// Allows positional unpacking in constructor order, for example var (k, s, b, t, g) = steuer,
/// reading through the properties.
/// </summary>
public void Deconstruct(out string Kategorie, out decimal? Satz, out decimal? Basis, out decimal? Betrag, out string Befreiungsgrund)
{
    Kategorie = this.Kategorie;
    Satz = this.Satz;
    Basis = this.Basis;
    Betrag = this.Betrag;
    Befreiungsgrund = this.Befreiungsgrund;
}
}

/// <summary>
/// Zahlungsangaben einer E-Rechnung (EN16931 BG-16).
/// </summary>
public sealed record ERechnungBelegZahlung
{
    private readonly string zahlart;
    private readonly string iban;
    private readonly string bic;
    private readonly string kontoinhaber;
    private readonly string mandat;
    private readonly string glaeubiger;
    private readonly string belastetesKonto;
    /// <summary>
    /// Because every string starts empty, an initializer that sets only Zahlart and Iban leaves the
    /// other five properties as empty strings rather than null.
    /// </summary>
    public ERechnungBelegZahlung()
    {
        zahlart = string.Empty;
        iban = string.Empty;
        bic = string.Empty;
        kontoinhaber = string.Empty;
        mandat = string.Empty;
        glaeubiger = string.Empty;
        belastetesKonto = string.Empty;
    }
public string Zahlart
{
    get => zahlart;
    init => zahlart = value;
}
public string Iban
{
    get => iban;
    init => iban = value;
}
public string Bic
{
    get => bic;
    init => bic = value;
}
public string Kontoinhaber
{
    get => kontoinhaber;
    init => kontoinhaber = value;
}
public string Mandat
{
    get => mandat;
    init => mandat = value;
}
public string Glaeubiger
{
    get => glaeubiger;
    init => glaeubiger = value;
}
public string BelastetesKonto
{
    get => belastetesKonto;
    init => belastetesKonto = value;
}
}
