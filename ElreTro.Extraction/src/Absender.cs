using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using ElreTro.Core;
using UglyToad.PdfPig.Core;

namespace ElreTro.Extraction;

/// <summary>
/// Der Absender der eigenen Firma (die Stammdaten), geprüft gegen einen Geschäftsbrief.
///
/// Ein Brief lässt sich der eigenen Firma auf drei Wegen zuordnen:
///
/// 1. **Kennung**: eine hinterlegte Kennung (USt-IdNr., IBAN, …) steht im Text.
/// 2. **Name**: der hinterlegte Firmenname steht zusammenhängend in einer Zeile.
/// 3. **Postanschrift**: Postleitzahl *und* Ort des Absenders stehen *auf einer* Zeile.
///
/// Der Name wird *bewusst* nicht in Teilen gesucht: kurze Namensteile kommen in vielen
/// fremden Wörtern vor und würden alles bestätigen.
/// </summary>
public sealed record Absender(string Name, string Plz, string Ort)
{
    public const string UStIdNr = "UStIdNr";
    public const string Iban = "Iban";
    public const string Steuernummer = "Steuernummer";

    /// <summary>
    /// Die Kennungen der eigenen Firma, nach ihrer Art
    /// (USt-IdNr., Steuernummer, IBAN).
    /// </summary>
    public IReadOnlyDictionary<string, string> Kennungen { get; init; } =
        new Dictionary<string, string>();

    /// <summary>
    /// Der Absender nach den Stammdaten auf dem Einstellungsbild.
    ///
    /// `null`, wenn dort weder Name noch Postleitzahl hinterlegt sind: *ohne* Stammdaten gibt
    /// es auch keinen Absender, der zugeordnet werden müsste.
    /// </summary>
    public static Absender? AusStammdaten(Stammdaten stammdaten)
    {
        // Without a name and without a postcode there is nothing to match a letter against, so no
        // sender is built; a sender with only a town still yields null.
        if (stammdaten is null
            || string.IsNullOrWhiteSpace(stammdaten.AbsenderName) && string.IsNullOrWhiteSpace(stammdaten.AbsenderPlz))
            return null;

        // Only filled-in identifiers land in the dictionary, so later loops never compare against
        // blank values.
        var kennungen = new Dictionary<string, string>();
        Kennung(UStIdNr, stammdaten.UStIdNr);
        Kennung(Iban, stammdaten.Iban);
        Kennung(Steuernummer, stammdaten.Steuernummer);

        return new Absender(stammdaten.AbsenderName, stammdaten.AbsenderPlz, stammdaten.AbsenderOrt)
        {
            Kennungen = kennungen
        };

        // Whitespace-only values are skipped; a later call with the same kind would overwrite, but
        // each kind is set once here.
        void Kennung(string art, string? wert)
        {
            if (!string.IsNullOrWhiteSpace(wert)) kennungen[art] = wert!;
        }
    }

    /// <summary>Welche der hinterlegten Kennungen im Text steht — unabhängig von Leerzeichen.</summary>
    /// <remarks>
    /// Die *Länge* zählt, nicht nur das Vorkommen: ein kurzes hinterlegtes Stück wie `DE89`
    /// fände sich in vielen fremden IBANs. Darum zählen erst Kennungen ab der Mindestlänge.
    /// </remarks>
    public HashSet<string> GefundeneKennungen(IEnumerable<TextWort> woerter)
    {
        // Words are joined without a separator and compacted, so an IBAN split over several words
        // like "DE89 3704" still matches as one run.
        var text = Kompakt(string.Concat(woerter.Select(w => w.Text)));
        var gefunden = new HashSet<string>();
        foreach (var (art, wert) in Kennungen)
        {
            var kompakt = Kompakt(wert);
            // Ordinal comparison is fine here because both sides went through Kompakt and are
            // upper case.
            if (kompakt.Length >= Mindestlaenge && text.Contains(kompakt, StringComparison.Ordinal))
                gefunden.Add(art);
        }

        return gefunden;
    }

    /// <summary>
    /// Kennungen im Text, die *nicht* die eigenen sind — gültige IBANs und USt-IdNrn.,
    /// jeweils mit ihrer Art als Vorsatz.
    /// </summary>
    public IReadOnlyList<string> FremdeKennungen(IEnumerable<TextWort> woerter)
    {
        // Joined with single spaces so the candidate patterns can match across word boundaries,
        // including the optional spaces inside an IBAN.
        var text = string.Join(" ", woerter.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
        // Own identifiers in compact form; matches are compacted the same way before the lookup.
        var eigene = Kennungen.Values.Select(Kompakt).ToHashSet();
        var fremd = new List<string>();
        foreach (Match m in IbanKandidat.Matches(text))
        {
            // The display entry keeps the original spacing of the match, while validation and the
            // own-identifier check use the compact form.
            var wert = Kompakt(m.Value);
            // Nur eine gültige IBAN zählt, und jede Fundstelle nur einmal.
            if (Core.IbanValidator.IstGueltig(wert) && !eigene.Contains(wert) && !fremd.Contains("IBAN " + m.Value.Trim()))
                fremd.Add("IBAN " + m.Value.Trim());
        }

        foreach (Match m in UStKandidat.Matches(text))
        {
            // Normalised before validation so that spacing variants of the same number compare
            // equal.
            var u = Core.UStIdNrValidator.Normalisiere(m.Value);
            // Die geprüfte Form zählt, nicht schon das Muster.
            if (Core.UStIdNrValidator.IstGueltigEu(u) && !eigene.Contains(u) && !fremd.Contains("USt-IdNr. " + u))
                fremd.Add("USt-IdNr. " + u);
        }

        return fremd;
    }

    /// <summary>
    /// Country code, two check digits, then three to seven groups of four plus an optional short
    /// group, each group with an optional space; validity is decided afterwards by IbanValidator.
    /// </summary>
    private static readonly Regex IbanKandidat = new(
        @"\b[A-Z]{2}\d{2}(?:\s?[A-Z0-9]{4}){3,7}(?:\s?[A-Z0-9]{1,4})?\b",
        RegexOptions.Compiled);

    /// <summary>
    /// A loose pattern for VAT numbers, with an optional trailing "B" and two digits; it also
    /// matches many plain numbers, so only IstGueltigEu decides.
    /// </summary>
    private static readonly Regex UStKandidat = new(
        @"\b[A-Z]{2}\s?[A-Z0-9]?\d{8,12}(?:\s?B\d{2})?\b", RegexOptions.Compiled);

    /// <summary>
    /// Alle gültigen IBANs und USt-IdNrn. im Text, kompakt und *ungekürzt*, jede nur einmal —
    /// erst die IBANs, dann die USt-IdNrn.
    /// </summary>
    public static IReadOnlyList<string> KennungenImText(IEnumerable<TextWort> woerter)
    {
        // Same joining as in FremdeKennungen, so both find the same candidates.
        var text = string.Join(" ", woerter.Select(w => w.Text.Trim()).Where(t => t.Length > 0));
        var gefunden = new List<string>();
        foreach (Match m in IbanKandidat.Matches(text))
        {
            var wert = Kompakt(m.Value);
            if (Core.IbanValidator.IstGueltig(wert) && !gefunden.Contains(wert)) gefunden.Add(wert);
        }

        foreach (Match m in UStKandidat.Matches(text))
        {
            // Compacted after normalising so the entry has the same form as the IBANs and as the
            // own identifiers in LieferantenPruefsummen.
            var wert = Kompakt(Core.UStIdNrValidator.Normalisiere(m.Value));
            if (Core.UStIdNrValidator.IstGueltigEu(wert) && !gefunden.Contains(wert)) gefunden.Add(wert);
        }

        return gefunden;
    }

    /// <summary>
    /// Die fremden Kennungen im Text als *Prüfsummen*. Wer sehen darf, ob zwei Rechnungen
    /// denselben Lieferanten nennen, ohne seine USt-IdNr. und seine IBAN zu kennen, braucht nur diese.
    /// </summary>
    public IReadOnlyList<string> LieferantenPruefsummen(IEnumerable<TextWort> woerter)
    {
        // Filtering uses the full compact values, so an own identifier is never hashed.
        var eigene = Kennungen.Values.Select(Kompakt).ToHashSet();
        return KennungenImText(woerter)
            .Where(k => !eigene.Contains(k))
            .Select(Pruefsumme)
            .ToList();
    }

    /// <summary>„IBAN …BC12, USt-IdNr. …H133“ — die fremden Kennungen, auf die letzten vier Zeichen gekürzt.</summary>
    public string LieferantenHinweis(IEnumerable<TextWort> woerter)
    {
        // A value that IbanValidator accepts is labelled IBAN; everything else in the list came
        // from the VAT pass.
        var eigene = Kennungen.Values.Select(Kompakt).ToHashSet();
        return string.Join(", ", KennungenImText(woerter)
            .Where(k => !eigene.Contains(k))
            .Select(k => (Core.IbanValidator.IstGueltig(k) ? "IBAN " : "USt-IdNr. ") + "…" + k[^Math.Min(4, k.Length)..]));
    }

    /// <summary>
    /// Die Prüfsumme einer Kennung: die ersten acht Bytes ihres SHA-256 als Hex-Text.
    /// </summary>
    public static string Pruefsumme(string kennung) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Kompakt(kennung))), 0, 8);

    /// <summary>
    /// Kleinste Länge, ab der eine gespeicherte Kennung als Zeuge zählt. Darunter sind
    /// *Vorsatzstücke* gemeint (Ländercode + Prüfziffern), die in fremden Kennungen öfter stehen —
    /// nicht die Firma.
    /// </summary>
    private const int Mindestlaenge = 8;

    /// <summary>
    /// Keeps only letters and digits in upper case, so "de 123-456" and "DE123456" compare equal.
    /// </summary>
    private static string Kompakt(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>„D-12345 Musterstadt" oder „12345 Musterstadt": stehen PLZ und Ort des Absenders auf dieser Zeile?</summary>
    /// <remarks>
    /// Das Länderkürzel vor der Postleitzahl ist *optional*: viele Geschäftsbriefe drucken ihre
    /// Anschrift ohne „D-"-Präfix. Der Ort muss mit dem hinterlegten Ort beginnen; ist kein Ort
    /// hinterlegt, genügt die Postleitzahl.
    /// </remarks>
    public bool IstPlzOrtZeile(string zeilentext)
    {
        // Without a stored postcode no line can count as an address line, even if the town
        // matches.
        var plz = Plz.Trim();
        if (plz.Length == 0) return false;
        // Group 1 is the 4- or 5-digit postcode after an optional one- or two-letter country
        // prefix; group 2 is the rest of the line as the town.
        var zeile = Regex.Match(zeilentext.Trim(), @"^(?:[A-Z]{1,2}[- ]?)?(\d{4,5})\s+(.+)$");
        // The postcode must match exactly, so "12345" does not match a stored "2345".
        if (!zeile.Success || zeile.Groups[1].Value != plz) return false;
        var ort = Normalisiere(Ort);
        // Ohne eingetragenen Ort genügt die Postleitzahl; ein eingetragener Ort muss gleichen.
        return ort.Length == 0 || Normalisiere(zeile.Groups[2].Value).StartsWith(ort, StringComparison.Ordinal);
    }

    /// <summary>
    /// Steht der Firmenname im zusammenhängenden Text der Zeile?
    ///
    /// Mindestens *vier* Zeichen: kürzere Namen kämen in zu vielen fremden Wörtern vor.
    /// </summary>
    /// <remarks>
    /// Groß- und Kleinschreibung, Leerzeichen und Satzzeichen werden eingeebnet.
    /// </remarks>
    public bool EnthaeltName(string zeilentext)
    {
        // The same normalisation on both sides; a stored name of "A & B" shrinks to "ab" and is
        // then too short to count.
        var name = Normalisiere(Name);
        return name.Length >= 4 && Normalisiere(zeilentext).Contains(name, StringComparison.Ordinal);
    }

    /// <summary>Kleinschreibung ohne Leerzeichen und Satzzeichen — Vergleichsform für den Namen.</summary>
    private static string Normalisiere(string text) =>
        new string(text.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
}
