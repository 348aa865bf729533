using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace ElreTro.Core;

/// <summary>
/// Kundenstammdaten aus kunden.json. Inhalt wird dort von Hand gepflegt - diese Datei
/// wandert BEWUSST nicht ins Installationsverzeichnis, damit ein Upgrade sie nicht ueberschreibt.
/// </summary>
public sealed class KundenStamm
{
    /// <summary>
    /// The customer file is always looked up under this name next to the master data file.
    /// </summary>
    public const string DateiName = "kunden.json";

    /// <summary>camelCase plus case-insensitive lesen: die Konvention liegt auf der Hand, aber ein einzelnes
    /// grossgeschriebenes Feld darf die ganze Datei nicht unbrauchbar machen.</summary>
    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) }
    };

    /// <summary>
    /// An empty list is the default, so a missing "kunden" array in the file yields no customers
    /// instead of null.
    /// </summary>
    public List<Kunde> Kunden { get; set; } = new();

    public void Speichern(string pfad)
        => DateiSicher.SchreibeText(pfad, JsonSerializer.Serialize(this, Optionen));

    /// <summary>Fuer Vorgaenge mit mehreren lesenden oder schreibenden Beteiligten.</summary>
    public static void Aendere(string pfad, Func<KundenStamm, bool> aenderung)
    {
        // The lock is held across load, change and save so that two parties cannot overwrite each
        // other's edits.
        using var sperre = DateiSicher.Sperre(pfad);
        // A missing file starts an empty customer file that is only written if the change reports
        // true.
        var stamm = File.Exists(pfad) ? Lade(pfad) : new KundenStamm();
        if (aenderung(stamm))
            stamm.Speichern(pfad);
    }

    public static KundenStamm Lade(string pfad)
    {
        // Unlike LadeNebenStammdaten, a missing file is an error here.
        if (!File.Exists(pfad)) throw new FileNotFoundException("Kunden-Stammdaten nicht gefunden.", pfad);
        // A file containing only "null" deserializes to null and is reported as unreadable.
        return JsonSerializer.Deserialize<KundenStamm>(File.ReadAllText(pfad), Optionen)
               ?? throw new InvalidOperationException("Kunden-Stammdaten konnten nicht gelesen werden.");
    }

    /// <summary>kunden.json liegt im selben Verzeichnis wie die Stammdatendatei.</summary>
    public static string PfadNebenStammdaten(string stammdatenDatei)
        => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(stammdatenDatei)) ?? ".", DateiName);

    /// <summary>
    /// Laedt kunden.json neben den Stammdaten - bzw. einen LEEREN Stamm, wenn die Datei
    /// fehlt. Die Datei gehoert nicht ins Installationsverzeichnis
    /// (Upgrade wuerde sie ueberschreiben) und faellt deshalb bei Altinstallationen aus:
    /// ein hartes Scheitern saehe fuer den Buchhalter wie "Stammdateien fehlen" aus.
    /// </summary>
    public static KundenStamm LadeNebenStammdaten(string stammdatenDatei)
    {
        var pfad = PfadNebenStammdaten(stammdatenDatei);
        // A missing file gives an empty customer list rather than an error.
        if (!File.Exists(pfad)) return new KundenStamm();
        return Lade(pfad);
    }

    /// <summary>
    /// Erst nach der KUNDENNUMMER, dann nach dem Namen: derselbe Firmenname kommt bei verbundenen
    /// Firmen unter zwei Kundennummern vor - sonst traefe der Abgleich den falschen Kunden.
    /// Bei einem echten Namensduplikat gilt der erste Treffer.
    /// </summary>
    public Kunde? Finde(string nameAusPdf, string? kundennummer)
    {
        // Customer numbers are compared trimmed and case-insensitively; an empty number skips
        // straight to the name search.
        var nummer = Normalisiere(kundennummer ?? string.Empty);
        if (nummer.Length > 0)
        {
            var treffer = Kunden.FirstOrDefault(k => Normalisiere(k.Kundennummer) == nummer);
            if (treffer is not null) return treffer;
        }
        // Also used when a number was given but matches no customer.
        return Finde(nameAusPdf);
    }

    /// <summary>LASTSCHRIFT verlangt sowohl Mandatsreferenz als auch Gegenkonto. Fehlende Angaben werden
    /// aus dem Kundenstamm ergaenzt; mit <paramref name="mandatsreferenzIstKundennummer"/> dient zudem eine
    /// gueltige Kundennummer als Mandatsreferenz. True, wenn keine Lastschrift vorliegt oder beide Angaben
    /// vorhanden sind.</summary>
    public static bool ErgaenzeLastschrift(Invoice rechnung, Kunde? kunde, bool mandatsreferenzIstKundennummer = false)
    {
        // Other payment methods need neither mandate reference nor account, so they count as
        // complete.
        if (rechnung.Zahlungsart != Zahlungsart.Lastschrift) return true;

        // Fehlende Mandatsreferenz und fehlendes Gegenkonto aus dem Kundenstamm ergaenzen.
        if (kunde is not null)
        {
            // Only empty fields are filled; values already on the invoice take precedence over the
            // customer record.
            if (string.IsNullOrWhiteSpace(rechnung.MandatsReferenz)) rechnung.MandatsReferenz = kunde.MandatsReferenz;
            if (string.IsNullOrWhiteSpace(rechnung.KundenIban)) rechnung.KundenIban = kunde.Iban;
        }

        // Nur auf Wunsch des Aufrufers dient die Kundennummer als Mandatsreferenz.
        if (mandatsreferenzIstKundennummer
            && string.IsNullOrWhiteSpace(rechnung.MandatsReferenz)
            && !string.IsNullOrWhiteSpace(rechnung.KundenNummer)
            && MandatsReferenzValidator.IstGueltig(rechnung.KundenNummer!.Trim()))
        {
            // Runs after the customer record fill-in, so a reference from the customer record wins
            // over the customer number.
            rechnung.MandatsReferenz = rechnung.KundenNummer.Trim();
        }

        // The invoice is still modified even when this returns false.
        return !string.IsNullOrWhiteSpace(rechnung.MandatsReferenz)
               && !string.IsNullOrWhiteSpace(rechnung.KundenIban);
    }

    public Kunde? Finde(string nameAusPdf)
    {
        var gesucht = Normalisiere(nameAusPdf);
        // An empty name never matches, even against a customer whose name is also empty.
        if (gesucht.Length == 0) return null;
        foreach (var kunde in Kunden)
        {
            // The first customer in list order whose name or alias matches wins.
            if (Normalisiere(kunde.Name) == gesucht) return kunde;
            foreach (var alias in kunde.Aliase)
                if (Normalisiere(alias) == gesucht) return kunde;
        }
        return null;
    }

    /// <summary>
    /// Groß-/Kleinschreibung und umgebende Leerzeichen erzwingen keine zweite Kundennummer.
    /// Leere Nummern gelten nie als gleich.
    /// </summary>
    public static bool GleicheNummer(string? a, string? b)
    {
        var left = Normalisiere(a ?? string.Empty);
        var right = Normalisiere(b ?? string.Empty);
        // Two empty or whitespace-only numbers are unequal, so customers without a number never
        // count as duplicates.
        return left.Length > 0 && left == right;
    }

    /// <summary>
    /// PDF-Text ist umbruch- aber nicht leerzeichengenormt. Fuer einen festen Firmennamen
    /// fassen wir deshalb Whitespace-Folgen zusammen und ignorieren Gross-/Kleinschreibung.
    /// Mehrgliedrige Namen lassen sich wegen Titeln, Adresszeilen und Unternehmensformen
    /// nicht blind als zusammenhaengender Text behandeln.
    /// </summary>
    public static bool PasstName(Kunde kunde, string? nameAusPdf)
    {
        var gelesen = Kompakt(nameAusPdf);
        return gelesen.Length > 0
               && (Kompakt(kunde.Name) == gelesen || kunde.Aliase.Any(a => Kompakt(a) == gelesen));
    }

    /// <summary>Ein umgetexteter Kunde braucht Name, Strasse, PLZ und Ort, sonst fehlt der Rechnung
    /// eine vollstaendige Anschrift.</summary>
    public static bool HatAnschrift(Kunde kunde)
        => !string.IsNullOrWhiteSpace(kunde.Name)
           && !string.IsNullOrWhiteSpace(kunde.Strasse)
           && !string.IsNullOrWhiteSpace(kunde.Plz)
           && !string.IsNullOrWhiteSpace(kunde.Ort);

    /// <summary>
    /// Unlike Normalisiere, inner whitespace runs are collapsed, so "Muster  GmbH" and "Muster
    /// GmbH" compare equal.
    /// </summary>
    private static string Kompakt(string? text)
        => Regex.Replace((text ?? string.Empty).Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>
    /// Inner whitespace is kept, so names with different spacing do not match here.
    /// </summary>
    private static string Normalisiere(string? text)
        => (text ?? string.Empty).Trim().ToLowerInvariant();
}
