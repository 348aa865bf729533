namespace ElreTro.Pipeline;

using ElreTro.Core;
using ElreTro.Extraction;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Layout-Regeln eines Belegtyps. Sie werden wie Korrekturen
/// beim Belegtyp gespeichert, beschreiben aber nicht einen Wert, sondern
/// das LAYOUT des Belegs: sie gelten fuer jede Rechnung dieses Typs.</summary>
public static class BelegRegeln
{
    /// <summary>Praefix im Schluesselfeld der Speicherung
    /// (BelegKorrekturen): Die Regel hat einen BELEGTYP als Geltungsbereich
    /// — sie ist kein Feld einer einzelnen PDF.</summary>
    public const string Praefix = "Layoutregel:";

    /// <summary>Ist das Feld ein Schluessel einer Layout-Regel?</summary>
    public static bool IstRegel(string feld) => feld.StartsWith(Praefix, StringComparison.Ordinal);

    /// <summary>Der Speicherschluessel einer Regel — unter ihm liegt sie mit
    /// ihrem Wert in der Korrekturliste.</summary>
    public static string Feld(BelegRegel regel)
    {
        ArgumentNullException.ThrowIfNull(regel);
        return Praefix + regel.Schluessel;
    }

    /// <summary>Die Regel aus einer Speicherzeile — oder <c>null</c>, wenn
    /// die Zeile gar keine Regel ist oder ihr Wert sich nicht lesen
    /// laesst.</summary>
    public static BelegRegel? Lies(FeldKorrektur korrektur)
    {
        ArgumentNullException.ThrowIfNull(korrektur);
        // Rows that are not rules yield null without trying to parse their value.
        if (!IstRegel(korrektur.Feld)) return null;
        try
        {
            return JsonSerializer.Deserialize<BelegRegel>(korrektur.Wert, Json);
        }
        catch (JsonException)
        {
            // A malformed value is treated as no rule so that one bad row cannot stop the whole
            // run.
            return null;
        }
    }

    /// <summary>Unter dem Schluessel einer Regel liegt ein Wert, der sich
    /// nicht lesen laesst.</summary>
    public static bool Unlesbar(FeldKorrektur korrektur) => IstRegel(korrektur.Feld) && Lies(korrektur) is null;

    /// <summary>Aus einer Korrekturliste: die Layout-Regeln. Eine Zeile, die
    /// sich nicht lesen laesst, wirkt nicht.</summary>
    public static IReadOnlyList<BelegRegel> Aus(IEnumerable<FeldKorrektur> korrekturen) =>
        korrekturen.Select(Lies).Where(r => r is not null).Select(r => r!).ToList();

    /// <summary>Merkt sich eine Regel zum Belegtyp der PDF.</summary>
    public static void Setze(string pdf, BelegRegel regel) =>
        BelegKorrekturen.Setze(pdf, new FeldKorrektur(Feld(regel), JsonSerializer.Serialize(regel, Json), 0, 0, 0));

    /// <summary>Das Vorlagenstueck fuer den Erkennungslauf: aus der
    /// Regelliste der PDF — oder <c>null</c>, wenn keine lesbare Regel zu
    /// ihr gehoert. Was unleserlich ist, sagt der Lauf.</summary>
    public static Func<RechnungTemplate, RechnungTemplate>? Fuer(IEnumerable<FeldKorrektur> korrekturen)
    {
        var liste = korrekturen.ToList();
        foreach (var falsch in liste.Where(Unlesbar))
            Protokoll.Warnung("Layout-Regel dieses Belegs nicht lesbar, sie wirkt nicht: " +
                falsch.Feld[Praefix.Length..]);
        var regeln = Aus(liste);
        // Null tells the caller there is nothing to apply, so the template is used unchanged.
        if (regeln.Count == 0) return null;
        return vorlage =>
        {
            // Rules act on a copy, so the template passed in is never changed by applying them.
            var kopie = Kopie(vorlage);
            // Order matters: a later Steuer, Preise or Zahlformat rule overwrites an earlier one,
            // and a BereichWiederLesen rule removes only areas added before it.
            foreach (var regel in regeln) WendeAn(kopie, regel);
            return kopie;
        };
    }

    /// <summary>Eine unabhaengige Kopie der Vorlage; gelesene Version und
    /// Schreibschutz gehen mit.</summary>
    public static RechnungTemplate Kopie(RechnungTemplate vorlage)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        // A JSON round trip gives a deep copy, but it carries only serialised members, so version
        // and read-only flag are copied by hand below.
        var kopie = JsonSerializer.Deserialize<RechnungTemplate>(JsonSerializer.Serialize(vorlage))!;
        kopie.GeleseneVersion = vorlage.GeleseneVersion;
        kopie.NurLesbar = vorlage.NurLesbar;
        return kopie;
    }

    /// <summary>Steckt die Regel schon im Layout der Vorlage — aendert sie
    /// an ihr also nichts?</summary>
    public static bool ImLayout(RechnungTemplate vorlage, BelegRegel regel)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        var kopie = Kopie(vorlage);
        // A rule counts as already in the layout when applying it leaves the serialised copy
        // identical, e.g. a Summenzeile whose Beschriftung is already present.
        WendeAn(kopie, regel);
        return JsonSerializer.Serialize(kopie) == JsonSerializer.Serialize(vorlage);
    }

    /// <summary>Die Layout-Wirkung der Regel, gefaltet auf die Vorlage.</summary>
    public static void WendeAn(RechnungTemplate vorlage, BelegRegel regel)
    {
        ArgumentNullException.ThrowIfNull(vorlage);
        ArgumentNullException.ThrowIfNull(regel);
        switch (regel.Art)
        {
            case BelegRegelArt.Summenzeile when regel.Summenzeile is { } sz:
                // Duplicates are matched by label only, so a second rule with the same
                // Beschriftung but another Abzug or Steuersatz is not added.
                if (vorlage.SummenzeilenRegeln?.Any(r => r.Beschriftung == sz.Beschriftung) != true)
                    (vorlage.SummenzeilenRegeln ??= []).Add(new()
                    {
                        Beschriftung = sz.Beschriftung,
                        Abzug = sz.Abzug,
                        Steuersatz = sz.Steuersatz,
                    });
                break;
            case BelegRegelArt.SummenzeilenZuordnung when regel.Zuordnung is { } zo:
                if (vorlage.SummenzeilenZuordnungen?.Any(r => r.Beschriftung == zo.Beschriftung && r.Art == zo.Art) != true)
                    (vorlage.SummenzeilenZuordnungen ??= []).Add(new() { Beschriftung = zo.Beschriftung, Art = zo.Art });
                break;
            case BelegRegelArt.Steuer when regel.Steuer is { } st:
                // Replaces any earlier tax rule outright instead of merging fields.
                vorlage.SteuerRegel = new()
                {
                    Hinweis = st.Hinweis,
                    Kategorie = st.Kategorie,
                    Satz = st.Satz,
                    Befreiungsgrund = st.Befreiungsgrund,
                };
                break;
            case BelegRegelArt.Zeilenregel when regel.Zeilenregel is { } zr:
                if (!vorlage.PositionsRegeln.Any(r => r.Aktion == zr.Aktion && r.Beginnt == zr.Beginnt))
                    vorlage.PositionsRegeln.Add(new() { Aktion = zr.Aktion, Beginnt = zr.Beginnt });
                break;
            case BelegRegelArt.Preise:
                // A null Brutto clears the setting rather than leaving it unchanged.
                vorlage.PreiseBrutto = regel.Brutto;
                break;
            case BelegRegelArt.Zahlformat:
                vorlage.Zahlformat = regel.Zahlformat;
                break;
            case BelegRegelArt.Steuerkennzeichen:
                var merkmale = regel.Kennzeichen ?? [];
                // An empty or missing map clears all tax codes of the template.
                if (merkmale.Count == 0) { vorlage.Steuerkennzeichen = null; break; }
                var erneuert = new Dictionary<string, decimal>(StringComparer.Ordinal);
                // Existing keys are normalised first, so a rule key in normalised form overrides
                // the old entry instead of sitting beside it.
                foreach (var (k, v) in vorlage.Steuerkennzeichen ?? [])
                    erneuert[RechnungsExtraktor.NormalisiereKennzeichen(k)] = v;
                foreach (var (k, v) in merkmale) erneuert[k] = v;
                vorlage.Steuerkennzeichen = erneuert;
                break;
            case BelegRegelArt.BereichNieLesen when regel.Bereich is { } bn:
                var sperr = vorlage.Sperrbereiche ?? [];
                // Skipped when an existing area on the same page already encloses the new one; an
                // area that merely overlaps is still added.
                if (!sperr.Any(x => x.Seite == bn.Seite && x.Links <= bn.Links && x.Rechts >= bn.Rechts
                    && x.Unten <= bn.Unten && x.Oben >= bn.Oben)) sperr.Add(new()
                {
                    Seite = bn.Seite,
                    Links = bn.Links,
                    Unten = bn.Unten,
                    Rechts = bn.Rechts,
                    Oben = bn.Oben,
                });
                // Written back because sperr may be a fresh list when the template had none.
                vorlage.Sperrbereiche = sperr;
                break;
            case BelegRegelArt.Tabelle when regel.Tabelle is { } t:
                t.Setze(vorlage);
                break;
            case BelegRegelArt.BereichWiederLesen when regel.Bereich is { } ww:
                var freigegeben = vorlage.Sperrbereiche;
                if (freigegeben is not null)
                {
                    // Matching uses rounded coordinates, e.g. Links 10.4 and 9.6 both give 10, so
                    // a release hits an area stored with slightly different values.
                    freigegeben.RemoveAll(x => BereichSchluessel(x) == BereichSchluessel(ww));
                    // An emptied list becomes null again, so a template whose areas were all
                    // released compares equal to one that never had any.
                    if (freigegeben.Count == 0) vorlage.Sperrbereiche = null;
                }
                break;
        }
    }

    /// <summary>Der Teil eines Bereichs-Regelnamens: Seite und Lage — als
    /// Schluessel fuer die Speicherung wie fuer das Wiederfreigeben.</summary>
    public static string BereichSchluessel(SperrBereich b) =>
        b is null ? string.Empty
        : string.Join("|",
            b.Seite.ToString(CultureInfo.InvariantCulture),
            Math.Round(b.Links).ToString(CultureInfo.InvariantCulture),
            Math.Round(b.Unten).ToString(CultureInfo.InvariantCulture),
            Math.Round(b.Rechts).ToString(CultureInfo.InvariantCulture),
            Math.Round(b.Oben).ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Enums are written as names, so stored rules keep their meaning if enum members are
    /// reordered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };
}
