/*
 * Reads invoice fields out of text lines of positioned words, guided by a learned template.
 * Extrahiere first takes totals from an optional block model, then locates each template region by
 * its anchor label, falling back to alternative labels, role synonyms or another invoice title,
 * and reads the value according to the region type. Later passes run in a fixed order on the
 * shared result: missing totals are filled from generic block recognition, net is derived as gross
 * minus tax, a confirmed address block is raised in confidence, and an address that looks like the
 * sender is lowered again.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using ElreTro.Core;

namespace ElreTro.Extraction;

public static partial class RechnungsExtraktor
{
    public const string TextLayerDefektKennzeichen = "defekter Text-Layer";

    // Monatsnamen und Abkürzungen auf Deutsch, Englisch, Französisch und Niederländisch, ohne Groß-/Kleinschreibung.
    private const string MonatMuster =
        "(?i:jan(?:uar|uary|vier)?|j[äa]n(?:ner)?|feb(?:ruar|ruary|ruari|er)?|f[ée]vr?(?:ier)?|m[äa]r(?:z|ch|s|t)?|maart|apr(?:il)?|avr(?:il)?|mai|may|mei|jun[ie]?|june|juin|jul[iy]?|juil(?:let)?|aug(?:ust|ustus)?|ao[ûu]t|sep(?:t(?:ember|embre)?)?|o[ck]t(?:ober|obre)?|nov(?:ember|embre)?|de[cz](?:ember)?|d[ée]c(?:embre)?)";

    // Datum als 1.2.2024 / 1.2.24, 2024-02-01, 1/2/2024, «1. Februar 2024», «February 1, 2024» oder 1-Feb-2024.
    public const string DatumMuster = @"(?<!\d)(\d{1,2}\.\d{1,2}\.(?:\d{4}|\d{2})|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|\d{1,2}\.?\s+"
        + MonatMuster + @"\.?,?\s+\d{4}|"
        + MonatMuster + @"\.?\s+\d{1,2}\s*,?\s+\d{4}|\d{1,2}-"
        + MonatMuster + @"-\d{4})(?!\d|\.\d)";

    internal const string AnschriftInRuecksendezeileGrund =
        "dieselbe Anschrift steht auch in der Absenderzeile – ist das wirklich der Kunde?";
    internal const string AnschriftImBriefkopfGrund =
        "unter der Anschrift folgen Telefon bzw. E-Mail wie im Briefkopf – ist das wirklich der Kunde?";
    internal const string VorlaeufigGrund =
        "vom Layout erst vorläufig gelernt – bitte noch einmal bestätigen, dann gilt es fest";

    private const int SatzWoerter = 8;
    private const int MarkerBetragsFenster = 10;
    public const double SpaltenLuecke = 30;
    private const double AnschlussLuecke = 8;
    internal const string MehrereNamenszeilenGrund =
        "der Adressblock hat mehrere Zeilen über der Straße – welche davon sind der Name?";
    internal const string NameWieAbsenderGrund =
        "der Name steht noch einmal neben Telefon, Bank oder Register wie ein Absender – ist das der Kunde?";
    private const int HoechstensNamensKandidaten = 6;
    public const string AnschriftUnterNameGrund =
        "unter dem gezeigten Namen gefunden – stimmt die Anschrift?";
    internal const double LangtextLueckeFaktor = 8;
    private const int KennungMaxLaenge = 20;
    private const double StelleToleranzY = 4;
    private const double StelleToleranzX = 8;
    private const double StelleWortluecke = 12;
    public const double StelleKonfidenz = 0.9;

    /// <summary>
    /// Returns capture group 1 and adds a minus sign that sits directly before its first digit. For
    /// example, "Summe -12,50" gives "-12,50", but "ABC-12" gives "12" because the hyphen joins a
    /// word. Without capture groups the whole match is returned.
    /// </summary>
    private static string MitVorzeichen(Match match, string text)
    {
        // Groups[0] is the whole match, so a count of 1 means the pattern has no capture group of
        // its own.
        if (match.Groups.Count <= 1) return match.Value;
        var gruppe = match.Groups[1];
        int start = gruppe.Index;
        if (gruppe.Length > 0 && char.IsDigit(gruppe.Value[0]) && start > 0 && text[start - 1] == '-')
        {
            // Minuszeichen nur übernehmen, wenn es nicht zu einem vorangehenden Wort gehört.
            if (start == 1 || !char.IsLetterOrDigit(text[start - 2]))
                return "-" + gruppe.Value;
        }
        return gruppe.Value;
    }

    /// <summary>
    /// Trims the text and accepts it if either money pattern matches.
    /// </summary>
    internal static bool IstGeldwertPosition(string text)
    {
        var getrimmt = text.Trim();
        return GeldRegex.IsMatch(getrimmt) || GeldRegexUs.IsMatch(getrimmt);
    }

    /// <summary>
    /// A match of the US pattern is rewritten before parsing: "1,234.56" loses its commas and its
    /// dot becomes a comma, giving "1234,56".
    /// </summary>
    internal static decimal ParseGeldPosition(string text)
    {
        var getrimmt = text.Trim();
        if (GeldRegexUs.IsMatch(getrimmt))
            getrimmt = getrimmt.Replace(",", string.Empty).Replace(".", ",");
        // If the whole string does not parse, only the money-shaped part of it is parsed. If that
        // fails as well, the out value of the failed attempt is returned.
        if (!TryParseDezimal(getrimmt, out var wert))
        {
            var treffer = GeldRegex.Match(getrimmt);
            if (treffer.Success) return ParseDezimal(treffer.Value);
        }
        return wert;
    }

    /// <summary>
    /// Runs the pattern under MusterZeitlimit. A timeout yields Match.Empty, so callers see Success
    /// false and treat it as no match rather than getting an exception.
    /// </summary>
    internal static Match MusterTreffer(string text, string muster, RegexOptions optionen = RegexOptions.None)
    {
        try
        {
            return Regex.Match(text, muster, optionen, MusterZeitlimit);
        }
        catch (RegexMatchTimeoutException)
        {
            return Match.Empty;
        }
    }

    private static bool MusterPasst(string text, string muster)
        => MusterTreffer(text, muster).Success;

    public static ExtraktionsErgebnis Extrahiere(
        IReadOnlyList<List<TextWort>> zeilen, RechnungTemplate template, Blockmodell? blockmodell = null)
    {
        var ergebnis = new ExtraktionsErgebnis();
        // Block totals are entered first with confidence 1. Any template region that yields a
        // value for the same role replaces them in the loop below.
        if (blockmodell?.Summen != null)
            LeseSummenAusBlock(blockmodell.Summen, ergebnis);

        foreach (var region in template.Regionen)
        {
            var wert = ExtrahiereRegion(zeilen, region, ergebnis.Probleme);
            if (wert != null)
                ergebnis.Werte[region.Rolle] = Vorlaeufig(wert, region);
        }

        // Order matters here. The generic fallback only fills roles that are still missing, and
        // net is derived only if even that found none. The address is raised before it may be
        // lowered, so the 0.45 cap can still override the 0.8 boost.
        ErgaenzeSummenAusBlockErkennung(zeilen, ergebnis);
        ErgaenzeNettoAusBruttoMinusUst(ergebnis);
        HebeAdressblockKonfidenzAn(ergebnis);
        StufeAbsenderAnschriftAb(zeilen, ergebnis);
        return ergebnis;
    }

    /// <summary>
    /// Senkt die Konfidenz der Kundenanschrift, wenn sie auch in einer Rücksendezeile steht
    /// oder direkt darunter Kontaktangaben wie in einem Briefkopf folgen.
    /// </summary>
    private static void StufeAbsenderAnschriftAb(IReadOnlyList<List<TextWort>> zeilen, ExtraktionsErgebnis ergebnis)
    {
        // Nothing to check without a customer postcode/city value that carries a real page number.
        if (!ergebnis.Werte.TryGetValue(RegionRolle.KundenPlzOrt, out var plzOrt) || plzOrt.Seite <= 0)
            return;

        // Finds the line holding a word at the value's position, within one unit in X and Y on the
        // same page.
        int index = -1;
        for (int i = 0; i < zeilen.Count && index < 0; i++)
        {
            if (zeilen[i].Any(w => w.Seite == plzOrt.Seite
                && Math.Abs(w.Y - plzOrt.Y) < 1 && Math.Abs(w.X - plzOrt.X) < 1))
                index = i;
        }
        if (index < 0) return;

        var ort = Kompakt(plzOrt.Wert);
        var strasse = ergebnis.Werte.TryGetValue(RegionRolle.Kundenstrasse, out var strassenWert)
            ? Kompakt(strassenWert.Wert)
            : string.Empty;

        // Requires at least 6 compacted characters. Letters directly before the first digit are
        // dropped, so "d12345ort" is searched as "12345ort". A return-address line counts only if
        // it contains that text and, when a street is known, the street too.
        var inRuecksendezeile = ort.Length >= 6 && zeilen
            .Where((z, i) => i != index && z.Count > 0 && IstRuecksendezeile(z))
            .Select(z => Kompakt(ZeilenText(z)))
            .Any(t => t.Contains(Regex.Replace(ort, "^[a-z]+(?=\\d)", string.Empty), StringComparison.Ordinal)
                && (strasse.Length == 0 || t.Contains(strasse, StringComparison.Ordinal)));

        double x = plzOrt.X;
        // Looks at the two lines below the postcode line, each cut to the address column at x. A
        // line counts only if it starts within 40 units of x and matches a contact pattern such as
        // phone or e-mail.
        var imBriefkopf = Enumerable.Range(index + 1, 2)
            .Where(i => i < zeilen.Count)
            .Select(i => AdressSpalte(zeilen[i], x))
            .Where(sp => sp.Count > 0 && Math.Abs(sp[0].X - x) < 40)
            .Any(sp => KontaktZeile.IsMatch(ZeilenText(sp)));

        if (!inRuecksendezeile && !imBriefkopf) return;

        // Name, street and postcode/city are capped at 0.45 but never raised. If both conditions
        // hold, the return-address reason is the one given.
        foreach (var rolle in new[] { RegionRolle.Kundenname, RegionRolle.Kundenstrasse, RegionRolle.KundenPlzOrt })
        {
            if (ergebnis.Werte.TryGetValue(rolle, out var wert) && wert.Konfidenz > 0.45)
                ergebnis.Werte[rolle] = wert.MitKonfidenz(0.45,
                    inRuecksendezeile ? AnschriftInRuecksendezeileGrund : AnschriftImBriefkopfGrund);
        }
    }

    /// <summary>
    /// Only regions marked provisional are affected, and only values at 0.6 or higher are cut down
    /// to 0.6. Lower values stay unchanged.
    /// </summary>
    internal static ExtrahierterWert Vorlaeufig(ExtrahierterWert wert, TemplateRegion region)
    {
        if (!region.Vorlaeufig || wert.Konfidenz < 0.6) return wert;
        return wert.MitKonfidenz(0.6, VorlaeufigGrund);
    }

    private static void ErgaenzeSummenAusBlockErkennung(IReadOnlyList<List<TextWort>> zeilen, ExtraktionsErgebnis ergebnis)
    {
        bool fehltNetto = !ergebnis.Werte.ContainsKey(RegionRolle.NettoSumme);
        bool fehltSteuer = !ergebnis.Werte.ContainsKey(RegionRolle.SteuerSumme);
        bool fehltBrutto = !ergebnis.Werte.ContainsKey(RegionRolle.BruttoSumme);
        // Block recognition runs only if at least one of the three totals is missing.
        if (!fehltNetto && !fehltSteuer && !fehltBrutto) return;

        List<SummenBlockErgebnis> treffer;
        try
        {
            // Any exception from recognition is logged and swallowed, so extraction still returns
            // the values found so far.
            treffer = SummenBlockErkenner.Erkenne(zeilen);
        }
        catch (Exception ex)
        {
            Protokoll.Warnung("Summenblock-Erkennung fehlgeschlagen: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        foreach (var summe in treffer)
        {
            var gesucht = summe.Rolle switch
            {
                RegionRolle.NettoSumme => fehltNetto,
                RegionRolle.SteuerSumme => fehltSteuer,
                RegionRolle.BruttoSumme => fehltBrutto,
                _ => false,
            };
            if (!gesucht) continue;

            // The line index is clamped into range, and the position is taken from the rightmost
            // word of that line.
            var zeile = zeilen[Math.Clamp(summe.ZeilenIndex, 0, zeilen.Count - 1)];
            if (zeile.Count == 0) continue;

            var letztes = zeile.OrderBy(w => w.X).Last();
            // Stored with confidence 0.5 in German format, e.g. 1234.5 becomes "1234,50". The role
            // is recorded as coming from the generic fallback.
            ergebnis.Werte[summe.Rolle] = new ExtrahierterWert(
                summe.Wert.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")),
                letztes.Seite, letztes.X, letztes.Y, 0.5);
            ergebnis.AusGenerischemFallback.Add(summe.Rolle);
        }
    }

    /// <summary>
    /// Stehen Straße und PLZ/Ort beide mit Grundkonfidenz da und ist PLZ/Ort gültig,
    /// gilt der Adressblock als gesichert; der Name darüber wird mit angehoben.
    /// </summary>
    private static void HebeAdressblockKonfidenzAn(ExtraktionsErgebnis ergebnis)
    {
        if (!ergebnis.Werte.TryGetValue(RegionRolle.KundenPlzOrt, out var plzOrt)
            || !ergebnis.Werte.TryGetValue(RegionRolle.Kundenstrasse, out var strasse))
            return;
        // The exact comparison with 0.5 limits the boost to values still at base confidence;
        // lowered or already raised values stay untouched.
        if (plzOrt.Konfidenz != 0.5 || strasse.Konfidenz != 0.5) return;
        if (!ParsePlzOrt(plzOrt.Wert).HasValue || string.IsNullOrWhiteSpace(strasse.Wert)) return;

        ergebnis.Werte[RegionRolle.KundenPlzOrt] = new ExtrahierterWert(plzOrt.Wert, plzOrt.Seite, plzOrt.X, plzOrt.Y, 0.8);
        ergebnis.Werte[RegionRolle.Kundenstrasse] = new ExtrahierterWert(strasse.Wert, strasse.Seite, strasse.X, strasse.Y, 0.8);

        // The name is raised along with them only if it is at 0.5, on the same page, and within 15
        // units horizontally of the postcode/city.
        if (ergebnis.Werte.TryGetValue(RegionRolle.Kundenname, out var name)
            && name.Konfidenz == 0.5 && name.Seite == plzOrt.Seite
            && Math.Abs(name.X - plzOrt.X) < 15 && !string.IsNullOrWhiteSpace(name.Wert))
        {
            ergebnis.Werte[RegionRolle.Kundenname] = new ExtrahierterWert(name.Wert, name.Seite, name.X, name.Y, 0.8);
        }
    }

    /// <summary>
    /// Fills a missing net total from gross minus tax. For example, if gross "119,00" and tax
    /// "19,00" parse as 119 and 19, net is stored as "100,00" at the gross position with confidence
    /// 0.5.
    /// </summary>
    private static void ErgaenzeNettoAusBruttoMinusUst(ExtraktionsErgebnis ergebnis)
    {
        if (ergebnis.Werte.ContainsKey(RegionRolle.NettoSumme)) return;
        if (!ergebnis.Werte.TryGetValue(RegionRolle.BruttoSumme, out var brutto)
            || !ergebnis.Werte.TryGetValue(RegionRolle.SteuerSumme, out var steuer))
            return;

        decimal bruttoBetrag, steuerBetrag;
        try
        {
            bruttoBetrag = ParseDezimal(brutto.Wert);
            steuerBetrag = ParseDezimal(steuer.Wert);
        }
        catch (FormatException)
        {
            return;
        }

        var netto = bruttoBetrag - steuerBetrag;
        ergebnis.Werte[RegionRolle.NettoSumme] = new ExtrahierterWert(
            netto.ToString("0.00", CultureInfo.GetCultureInfo("de-DE")),
            brutto.Seite, brutto.X, brutto.Y, 0.5);
    }

    private static void LeseSummenAusBlock(SummenBlock block, ExtraktionsErgebnis ergebnis)
    {
        // Each value is matched to the label whose horizontal span (Item2 to Item3), widened by 20
        // on each side, contains its centre. The nearest label centre wins. For example, a label
        // at 100–160 accepts values up to x 180.
        foreach (var (text, xMitte) in block.Werte)
        {
            if (!Blockmodell.IstGeld(text) && !Blockmodell.IstZahlMitKomma(text)) continue;

            var label = block.Labels
                .Where(l => xMitte >= l.Item2 - 20 && xMitte <= l.Item3 + 20)
                .OrderBy(l => Math.Abs((l.Item2 + l.Item3) / 2 - xMitte))
                .FirstOrDefault();
            // No label in range leaves the default tuple, whose text is null.
            if (label.Item1 == null) continue;

            var labelText = label.Item1.ToLowerInvariant();
            var wert = new ExtrahierterWert(text, block.Seite, xMitte, block.YBis, 1);
            // The first value found for a role is kept; later values for the same role are
            // ignored.
            if (ErkenneSummenRolle(labelText, out var rolle) && !ergebnis.Werte.ContainsKey(rolle))
                ergebnis.Werte[rolle] = wert;
        }
    }

    private static bool ErkenneSummenRolle(string label, out RegionRolle rolle)
        => SummenBlockErkenner.ErkenneRolle(label, out rolle);

    /// <summary>
    /// Unlike FindeEinLabel, this returns every line where some single word equals the label, with
    /// or without a trailing colon. Only if there are none does it return the first line containing
    /// the label as substring. A marker label gives at most one line.
    /// </summary>
    internal static List<int> FindeAlleLabelZeilen(IReadOnlyList<List<TextWort>> zeilen, string label)
    {
        if (label.Trim() == "(Zeilen mit Positionsnummer)")
            return Positionszeilen(zeilen);

        if (FindeMarker(zeilen, label, 0) is { } marker)
            return marker.Item1 >= 0 ? [marker.Item1] : [];

        var gesucht = label.Trim().ToLowerInvariant();
        var ohneDoppelpunkt = gesucht.TrimEnd(':');
        var treffer = new List<int>();
        int ersteTeilzeile = -1;
        for (int i = 0; i < zeilen.Count; i++)
        {
            bool exakt = zeilen[i].Any(w =>
            {
                var t = w.Text.Trim().ToLowerInvariant();
                return t == gesucht || t == ohneDoppelpunkt || t == ohneDoppelpunkt + ":";
            });
            if (exakt)
                treffer.Add(i);
            else if (ersteTeilzeile < 0 && ZeilenText(zeilen[i]).Contains(gesucht, StringComparison.OrdinalIgnoreCase))
                ersteTeilzeile = i;
        }
        if (treffer.Count == 0 && ersteTeilzeile >= 0)
            treffer.Add(ersteTeilzeile);
        return treffer;
    }

    private static ExtrahierterWert? ExtrahiereRegion(IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region,
        List<string> probleme, bool titelErsatz = false)
    {
        // RegexZeile regions are read by pattern alone. Stelle regions yield no value from this
        // method.
        if (region.Typ == RegionTyp.RegexZeile)
            return LeseRegexZeile(zeilen, region, probleme);
        if (region.Typ == RegionTyp.Stelle)
            return null;

        var (zeile, exakt, label) = FindeLabelZeileMitRollenFallback(zeilen, region, probleme);

        // Label, das nur mitten im Fließtext oder hinter einem Bezug steht, überspringen.
        while (zeile >= 0
            && (region.Rolle is RegionRolle.Belegnummer or RegionRolle.Referenz
                or RegionRolle.NettoSumme or RegionRolle.SteuerSumme or RegionRolle.BruttoSumme)
            && (IstSatzAmLabel(zeilen[zeile], label)
                || ((region.Rolle is RegionRolle.Belegnummer or RegionRolle.Referenz)
                    && IstBezugVorLabel(zeilen[zeile], label))))
        {
            (zeile, exakt) = FindeEinLabel(zeilen, label, zeile + 1);
        }

        // The title fallback runs once. The recursive call passes titelErsatz true, so it cannot
        // chain into another fallback.
        if (zeile < 0 && !titelErsatz)
        {
            var ersatz = AndererBelegtitel(zeilen, region);
            if (ersatz != null)
                return ExtrahiereRegion(zeilen, ersatz, probleme, true);
        }
        if (zeile < 0)
        {
            probleme.Add($"Anker-Label '{region.Label}' für {region.Rolle} nicht gefunden.");
            return null;
        }

        // If a substitute label was found, the region is copied with it so the readers below
        // anchor on the text actually present.
        if (!string.Equals(label, region.Label, StringComparison.Ordinal))
            region = MitAnkerLabel(region, label);

        // A tax row that carries a VAT ID or tax number marker is rejected rather than read as an
        // amount.
        if ((region.Rolle is RegionRolle.SteuerSumme or RegionRolle.Steuersatz)
            && EnthaeltUStAusschluss(ZeilenText(zeilen[zeile])))
        {
            probleme.Add($"Anker-Zeile '{region.Label}' enthaelt einen Steuer-Ausschluss-Marker (USt-ID/VAT/Steuernummer) ({region.Rolle}).");
            return null;
        }

        // A set WertIndex takes precedence over the region type.
        if (region.WertIndex.HasValue)
            return LeseGeldwertAusFolgezeile(zeilen, zeile, region, probleme, exakt);

        if (region.Typ == RegionTyp.LabelWert)
        {
            var wert = LeseWertRechtsVomLabel(zeilen, zeile, region, probleme, exakt);
            if (wert == null || region.Rolle != RegionRolle.SteuerSumme)
                return wert;
            // Only the tax total goes on to collect further tax lines below the anchor.
            return MitWeiterenSteuerzeilen(zeilen, zeile, region, wert, exakt);
        }

        if (region.Typ == RegionTyp.LabelSpalte)
        {
            var spaltenwert = LeseSpaltenwert(zeilen, zeile, region.Label, region.ZeilenOffset, region.Rolle);
            if (spaltenwert is not { } sw)
            {
                probleme.Add($"Kein Wert in der Spalte von '{region.Label}' ({region.Rolle}).");
                return null;
            }
            return new ExtrahierterWert(sw.Item1, sw.Item2.Seite, sw.Item2.X, sw.Item2.Y, AnkerKonfidenz(exakt));
        }

        return LeseZeileMitOffset(zeilen, zeile, region, probleme, exakt);
    }

    /// <summary>
    /// The primary label is tried first, then each non-blank alternative in order. The first hit
    /// returns its line, exactness and the label that matched. With no hit the result is -1
    /// together with the primary label.
    /// </summary>
    internal static (int Zeile, bool Exakt, string Label) FindeLabelZeile(IReadOnlyList<List<TextWort>> zeilen,
        string label, int ab = 0, IReadOnlyList<string>? alternativeLabels = null)
    {
        var (zeile, exakt) = FindeEinLabel(zeilen, label, ab);
        if (zeile >= 0) return (zeile, exakt, label);

        foreach (var alternative in alternativeLabels ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(alternative)) continue;
            (zeile, exakt) = FindeEinLabel(zeilen, alternative, ab);
            if (zeile >= 0) return (zeile, exakt, alternative);
        }
        return (-1, false, label);
    }

    private static (int Zeile, bool Exakt, string Label) FindeLabelZeileMitRollenFallback(
        IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region, List<string> probleme)
    {
        var (zeile, exakt, label) = FindeLabelZeile(zeilen, region.Label, 0, region.AlternativeLabels);
        if (zeile >= 0) return (zeile, exakt, label);

        // Role synonyms from the label lexicon are tried only after the template's own labels
        // fail. A synonym equal to the primary label, ignoring case, is skipped.
        foreach (var synonym in RollenSynonyme(region.Rolle))
        {
            if (string.IsNullOrWhiteSpace(synonym)
                || string.Equals(synonym, region.Label, StringComparison.OrdinalIgnoreCase))
                continue;
            (zeile, exakt) = FindeEinLabel(zeilen, synonym, 0);
            if (zeile >= 0) return (zeile, exakt, synonym);
        }
        return (-1, false, region.Label);
    }

    internal static IReadOnlyList<string> RollenSynonyme(RegionRolle rolle) => rolle switch
    {
        RegionRolle.Belegnummer => LabelLexikon.Aktuell.Labels(LexikonRolle.Belegnummer, "AnlernKopf"),
        RegionRolle.Referenz => LabelLexikon.Aktuell.Labels(LexikonRolle.Referenz, "AnlernKopf"),
        RegionRolle.Belegdatum => LabelLexikon.Aktuell.Labels(LexikonRolle.Belegdatum, "AnlernKopf"),
        RegionRolle.Kundenname or RegionRolle.Kundenstrasse or RegionRolle.KundenPlzOrt
            => LabelLexikon.Aktuell.Labels("KundenAnker"),
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Fehlt der gelernte Belegtitel, wird die Region mit einem anderen bekannten
    /// Rechnungstitel versucht, dessen Zeile zum angepassten Muster passt.
    /// </summary>
    private static TemplateRegion? AndererBelegtitel(IReadOnlyList<List<TextWort>> zeilen, TemplateRegion region)
    {
        var label = region.Label.Trim();
        // Applies only to a number region anchored on a known invoice title whose pattern contains
        // that title literally, so the title can be swapped inside the pattern.
        if (region.Rolle != RegionRolle.Belegnummer || region.Typ != RegionTyp.LabelWert
            || region.Muster == null || !BelegtitelErkenner.IstRechnungstitel(label)
            || !region.Muster.Contains(label, StringComparison.Ordinal))
            return null;

        // Other titles are tried in ordinal order, so the same document always yields the same
        // substitute.
        foreach (var titel in BelegtitelErkenner.Rechnungstitel
            .Where(t => !t.Equals(label, StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.Ordinal))
        {
            var ersatz = MitAnkerLabel(region, titel);
            // The old title text in the pattern is replaced by the escaped new title, so regex
            // characters in the title match literally.
            ersatz.Muster = region.Muster.Replace(label, Regex.Escape(titel), StringComparison.Ordinal);
            int zeile = FindeEinLabel(zeilen, titel, 0).Zeile;
            // Each occurrence of the title is checked. One in running text, after a reference, or
            // not matching the adjusted pattern moves the search on to the next line.
            while (zeile >= 0)
            {
                if (!IstSatzAmLabel(zeilen[zeile], titel) && !IstBezugVorLabel(zeilen[zeile], titel)
                    && MusterPasst(ZeilenText(zeilen[zeile]), ersatz.Muster))
                    return ersatz;
                zeile = FindeEinLabel(zeilen, titel, zeile + 1).Zeile;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds a new region so the template's own region keeps its label. The alternative labels are
    /// added to the new region's list.
    /// </summary>
    private static TemplateRegion MitAnkerLabel(TemplateRegion region, string label)
    {
        var neu = new TemplateRegion
        {
            Rolle = region.Rolle,
            Typ = region.Typ,
            Label = label,
            ZeilenOffset = region.ZeilenOffset,
            Muster = region.Muster,
            WertIndex = region.WertIndex,
        };
        neu.AlternativeLabels.AddRange(region.AlternativeLabels);
        return neu;
    }

    private static (int Zeile, bool Exakt) FindeEinLabel(IReadOnlyList<List<TextWort>> zeilen, string label, int ab)
    {
        // A marker label is resolved by FindeMarker and skips the text search entirely.
        if (FindeMarker(zeilen, label, ab) is { } marker)
            return marker;

        var gesucht = label.Trim().ToLowerInvariant();
        var ohneDoppelpunkt = gesucht.TrimEnd(':');
        int ersteTeilzeile = -1;
        bool mehrwortig = gesucht.Contains(' ');
        for (int i = Math.Max(0, ab); i < zeilen.Count; i++)
        {
            // A label of several words counts as exact when its words occur in sequence in the
            // line.
            if (mehrwortig && HatWortfolge(zeilen[i], gesucht))
                return (i, true);
            foreach (var wort in zeilen[i])
            {
                var t = wort.Text.Trim().ToLowerInvariant();
                // A single word matches with or without a trailing colon, or when label and value
                // are joined in one word.
                if (t == gesucht || t == ohneDoppelpunkt || t == ohneDoppelpunkt + ":"
                    || IstLabelMitWert(t, ohneDoppelpunkt))
                    return (i, true);
            }
            if (ersteTeilzeile < 0 && ZeilenText(zeilen[i]).Contains(gesucht, StringComparison.OrdinalIgnoreCase))
                ersteTeilzeile = i;
        }
        // With no exact hit from ab onward, the first line containing the label as substring is
        // returned with Exakt false, or -1 if there is none.
        return (ersteTeilzeile, false);
    }
}
