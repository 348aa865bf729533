using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

/// Erkennt die Zahlungsart einer Rechnung aus ihrem Text — ohne Lernprozess, ohne KI.
public static class ZahlungsartErkenner
{
    /// Das Bankeinzug-Muster: "Bankeinzug", "Lastschrift", "eingezogen", "einziehen",
    /// "abgebucht", "Abbuchung", ein "Einzug" in der Nähe von Zahlung, Bank, Konto oder
    /// Betrag, und die Abbuchungsankündigung ("buchen wir den Betrag am 5. ab").
    public static readonly Regex LastschriftMuster = new(
        "bankeinzug"
        + "|lastschrift|eingezogen|einziehen|abgebucht|abbuchung"
        + "|(?:zahl\\w*|per|bank|konto|betrag)\\b[^.]{0,30}?(?<![\\p{L}\\d-])einzug\\b"
        + "|(?<![\\p{L}\\d-])einzug\\b[^.]{0,30}?\\b(?:konto|bank|betrag|f(?:ä|ae)llig)"
        + "|buchen\\s*wir.{0,40}?\\d\\s*ab\\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Das Angebotsmuster: eine Zahlungsart, die nur angeboten wird ("SEPA-Lastschrift ist
    /// auch möglich"), ist keine Zahlungsart der Rechnung.
    private static readonly Regex AngebotMuster = new(
        "möglich|moeglich|akzeptier"
        + "|wechseln\\s+sie|profitier|bieten\\s+(?:wir|ihnen)|können\\s+sie|sie\\s+können",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Das Bereits-bezahlt-Muster: Vermerke über eine schon erfolgte Zahlung, auch per
    /// PayPal, Kreditkarte oder Amazon.
    private static readonly Regex BezahltMuster = new(
        "bereits\\s+(?:bezahlt|beglichen|erhalten)|dankend\\s+(?:(?:per|mit|in|via)\\s+\\S+\\s+)?erhalten"
        + "|\\bbar\\s+(?:erhalten|bezahlt|gezahlt|kassiert)"
        + "|\\bbezahlt\\s+am\\s+\\d"
        + "|zahlung\\s+(?:ist\\s+)?(?>erfolgt\\w*)(?!\\s+(?:durch|per|mit|über|ueber|via)\\s+(?:abbuchung|bankeinzug|lastschrift|einzug|sepa|überweisung|ueberweisung))"
        + "|(?:bezahlt|beglichen)\\s+(?:per|mit|via|über|ueber)\\s+(?:paypal|kreditkarte|karte|ec-karte|amazon\\s+pay)"
        // Zahlungsart-Angabe mit einem Kanal, über den schon bezahlt wurde.
        + "|(?:zahl(?:ungs)?(?:art|weise|form|methode|bedingung(?:en)?|konditionen)|zahlung)\\b\\s*(?:per|durch|über|ueber|via|mit)?\\s*:?\\s*(?:[\\p{L}]+\\s+){0,2}?(?:paypal|amazon|ebay|kreditkarte|vorkasse|klarna)"
        + "|paypal\\s+(?:checkout|express|shop)"
        + "|managed\\s+payment"
        + "|über\\s+amazon\\s+marketplace\\s+abgerechnet"
        + "|wurde\\s+(?:bereits\\s+)?(?:vollständig\\s+|vollstaendig\\s+)?(?:(?:per|via|über|ueber|mit)\\s+\\S+\\s+)?(?:bezahlt|gezahlt|beglichen)"
        + "|(?:betrag|zahlung)\\s+ist\\b.{0,40}?eingegangen"
        + "|betrag\\s+(?:per|via|über|ueber)\\s+\\S+\\s+erhalten"
        + "|kreditkarte\\b.*\\bbelastet|offener\\s+betrag\\s*:?\\s*0,00",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The reference must contain at least one digit, so a plain word following "Mandatsreferenz"
    /// is not taken as the reference.
    /// </summary>
    private static readonly Regex MandatMuster = new(
        "mandats?[\\s-]*(?:referenz|ref\\.?)(?:\\s*(?:nr\\.?|nummer))?\\s*[:.]?\\s*([A-Za-z0-9][A-Za-z0-9\\-/._]*\\d[A-Za-z0-9\\-/._]*)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// Liefert die Zahlungsart der Rechnung. Ein Bezahlt-Vermerk (auch über zwei Zeilen)
    /// ohne Angebotsform ergibt <see cref="Zahlungsart.BereitsBezahlt"/>; sonst entscheidet
    /// die Lastschrift-Erkennung, die die Angebotsform respektiert. Ohne Lastschrift bleibt
    /// <see cref="Zahlungsart.Ueberweisung"/> der Standard.
    public static Zahlungsart Erkenne(IReadOnlyList<List<TextWort>> zeilen)
    {
        List<string> texte = [.. zeilen.Select(ZeilenText)];
        for (int i = 0; i < texte.Count; i++)
        {
            // A line is joined with the next one so a note split across two lines is still found;
            // the match must start in the current line so the same note is not reported twice.
            string zeile = i + 1 < texte.Count ? texte[i] + " " + texte[i + 1] : texte[i];
            // Der Vermerk muss in der aktuellen Zeile beginnen; die Angebotsform wird über
            // beide Zeilen geprüft.
            Match bezahlt = BezahltMuster.Match(zeile);
            if (bezahlt.Success && bezahlt.Index < texte[i].Length
                && !AngebotMuster.IsMatch(zeile))
                return Zahlungsart.BereitsBezahlt;
        }
        // The paid check runs first and returns at once, so a paid note outranks any direct-debit
        // wording.
        return texte.Any(t => LastschriftMuster.IsMatch(t) && !AngebotMuster.IsMatch(t))
            ? Zahlungsart.Lastschrift
            : Zahlungsart.Ueberweisung;
    }

    /// Wie <see cref="Erkenne"/>, aber ohne Bezahlt-Vermerke: Bankeinzug oder Überweisung.
    public static Zahlungsart ErkenneOffen(IReadOnlyList<List<TextWort>> zeilen)
        => zeilen.Select(ZeilenText).Any(t => LastschriftMuster.IsMatch(t) && !AngebotMuster.IsMatch(t))
            ? Zahlungsart.Lastschrift
            : Zahlungsart.Ueberweisung;

    /// Liefert die Mandatsreferenz ("Mandatsreferenz: ABC-123") der ersten Zeile, die
    /// eine trägt, oder null.
    public static string ErkenneMandatsReferenz(IReadOnlyList<List<TextWort>> zeilen)
    {
        foreach (List<TextWort> zeile in zeilen)
        {
            Match m = MandatMuster.Match(ZeilenText(zeile));
            if (m.Success)
                return m.Groups[1].Value.TrimEnd('.', ',');
        }
        return null;
    }

    /// <summary>
    /// Words are joined with single spaces, so patterns that cross several words depend on this
    /// spacing.
    /// </summary>
    private static string ZeilenText(List<TextWort> zeile)
        => string.Join(" ", zeile.Select(w => w.Text));
}
