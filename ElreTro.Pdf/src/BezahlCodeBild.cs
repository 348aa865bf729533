/*
 * Lays out and draws an invoice's payment code block in several forms: the bare code with its
 * caption below or to the right, a boxed header band, a two-column card, or the code with an arrow
 * to a drawn phone. Each form is computed by one method that returns the block's size and the code
 * square's offset inside it. When that method is given a list, it also appends the frames, lines,
 * text and code pattern in block coordinates. Masse runs the form without a list and caches the
 * result per size and form, while Zeichnung runs it with a list and shifts every part so the code
 * square lands on the requested point. Text widths come from Breite, which measures Helvetica
 * through PdfPig once per text and boldness and keeps a per-point factor in a shared static cache.
 */
using System.Collections.Concurrent;
using ElreTro.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Pdf;

/// <summary>Bezahlcode einer Rechnung – Maße und Zeichnung der einzelnen Formen.</summary>
public sealed class BezahlCodeBild
{
    /// <summary>
    /// A null content falls back to Beispiel and sets Platzhalter, so every layout method can read
    /// Inhalt without null checks.
    /// </summary>
    public BezahlCodeBild(BezahlCodeGestaltung gestaltung, BezahlCodeInhalt? inhalt)
    {
        Gestaltung = gestaltung;
        Inhalt = inhalt ?? Beispiel;
        Platzhalter = inhalt is null;
    }

    public BezahlCodeGestaltung Gestaltung { get; }
    public BezahlCodeInhalt Inhalt { get; }
    /// <summary>Ohne Inhalt – mit Beispieldaten gerechnet.</summary>
    public bool Platzhalter { get; }

    /// <summary>Text neben dem Sepa-Code: der eigene Text, bei unverändertem Standardtext ein kurzer Hinweis.</summary>
    private string SchlichtText => Gestaltung.Design != BezahlCodeDesign.Keiner && Gestaltung.Text == BezahlCodeGestaltung.StandardText(Gestaltung.Design)
        ? "GiroCode: mit Banking-App bezahlen"
        : Gestaltung.Text;

    /// <summary>Randlage einer Wahl – der erste ist zugleich der Vorschlag für die Seite.</summary>
    public IReadOnlyList<BezahlCodeForm> Formen(double groesse) => Gestaltung.Design switch
    {
        BezahlCodeDesign.Kopfband => [BezahlCodeForm.Kopfband, BezahlCodeForm.Quer],
        BezahlCodeDesign.Quer => [BezahlCodeForm.Quer, BezahlCodeForm.Kopfband],
        BezahlCodeDesign.FertigAusgefuellt => [BezahlCodeForm.Handy],
        _ => SchlichtFormen(groesse),
    };

    /// <summary>Ausweichformen, wenn die gewählte nicht passt – ohne Code keine.</summary>
    public IReadOnlyList<BezahlCodeForm> Ersatz(double groesse) => Gestaltung.Design == BezahlCodeDesign.Keiner
        ? []
        : SchlichtFormen(groesse);

    /// <summary>Unterschrift unter oder neben dem Sepa-Code – je nach ihren Maßen.</summary>
    private BezahlCodeForm[] SchlichtFormen(double groesse)
    {
        // Example with groesse 100: a caption 18 high and 120 wide puts Rechts first, since 120
        // exceeds 110. At 105 wide, Unten comes first. A caption taller than 100 allows only
        // Unten.
        var (breite, hoehe) = SchlichtText_Masse();
        return hoehe > groesse
            ? [BezahlCodeForm.Unten]
            : breite > groesse * 1.1 ? [BezahlCodeForm.Rechts, BezahlCodeForm.Unten] : [BezahlCodeForm.Unten, BezahlCodeForm.Rechts];
    }

    // Die Maße einer Form brauchen jedes Mal einen Lauf über die Texte (die Breiten eine Schrift-
    // Vermessung je Zeichen); sie werden je Größe und Form gemerkt.
    private readonly Dictionary<(double Groesse, BezahlCodeForm Form), BezahlCodeMasse> _masse = [];

    public BezahlCodeMasse Masse(double groesse, BezahlCodeForm form)
    {
        // The form runs without a parts list, so only sizes are computed. The lock keeps
        // concurrent callers from corrupting the plain Dictionary, and each (size, form) pair is
        // built once and then reused.
        lock (_masse)
        {
            if (!_masse.TryGetValue((groesse, form), out var masse))
                _masse[(groesse, form)] = masse = Baue(groesse, form, null);
            return masse;
        }
    }

    public IReadOnlyList<BezahlCodeTeil> Zeichnung(double links, double oben, double groesse, BezahlCodeForm form)
    {
        var teile = new List<BezahlCodeTeil>();
        // Sizes are rebuilt here rather than read from the cache, because the same run must fill
        // the parts list.
        var masse = Baue(groesse, form, teile);
        // links and oben place the code square, not the block's corner. Example: a Kopfband whose
        // code sits at (20, 15) drawn at (100, 50) shifts every part by (80, 35), so its frame
        // starts at (80, 35).
        var (dx, dy) = (links - masse.CodeLinks, oben - masse.CodeOben);
        return [.. teile.Select(t => Verschiebe(t, dx, dy))];
    }

    /// <summary>
    /// Records are copied with a with expression, so the parts in the source list stay unmoved. A
    /// line shifts each of its points, and any other part type is returned as it is.
    /// </summary>
    private static BezahlCodeTeil Verschiebe(BezahlCodeTeil teil, double dx, double dy) => teil switch
    {
        BezahlCodeFlaeche f => f with {Links = f.Links + dx, Oben = f.Oben + dy},
        BezahlCodeLinie l => l with {Punkte = [.. l.Punkte.Select(p => (p.Item1 + dx, p.Item2 + dy))]},
        BezahlCodeSchrift s => s with {Links = s.Links + dx, Grundlinie = s.Grundlinie + dy},
        BezahlCodeMuster m => m with {Links = m.Links + dx, Oben = m.Oben + dy},
        _ => teil,
    };

    // ---- die Formen ------------------------------------------------------------------------

    private BezahlCodeMasse Baue(double g, BezahlCodeForm form, List<BezahlCodeTeil>? teile) => form switch
    {
        BezahlCodeForm.Kopfband => Kopfband(g, teile),
        BezahlCodeForm.Quer => Quer(g, teile),
        BezahlCodeForm.Handy => Handy(g, teile),
        _ => Schlicht(g, form == BezahlCodeForm.Rechts, teile),
    };

    // Rechnen und zeichnen müssen dieselben Zeilen haben.
    private List<string> SchlichtZeilen() => [SchlichtText, .. Inhalt.Skonto];

    /// <summary>Breite und Höhe der Bildunterschrift.</summary>
    private (double Breite, double Hoehe) SchlichtText_Masse()
    {
        var zeilen = SchlichtZeilen();
        // Width is the widest line at caption size, plus 8 percent plus 2, rounded up; height is 8
        // per line plus 2. Example: two lines, the widest 73, give ceil(80.84) = 81 by 18. Max
        // never sees an empty list because the caption is always the first line.
        return (Math.Ceiling(zeilen.Max(z => Breite(z, SchlichtGroesse, false)) * 1.08 + 2), zeilen.Count * SchlichtZeile + 2);
    }

    /// <summary>
    /// Den Sepa-Code allein, mit seiner Unterschrift neben oder unter sich – ohne Rahmen.
    /// </summary>
    private BezahlCodeMasse Schlicht(double g, bool rechts, List<BezahlCodeTeil>? teile)
    {
        var (breite, h) = SchlichtText_Masse();
        var zeilen = SchlichtZeilen();
        if (rechts)
        {
            // Beside the code, a shorter caption is centred vertically; a taller one starts at the
            // top, and the block takes its height.
            var oben = Math.Max(0, (g - h) / 2);
            teile?.Add(new BezahlCodeMuster(0, 0, g));
            for (var z = 0; z < zeilen.Count; z++)
                teile?.Add(new BezahlCodeSchrift(zeilen[z], g + Abstand, oben + SchlichtGroesse + 1 + z * SchlichtZeile, breite, SchlichtGroesse, false, BezahlCodeFarbe.Schwarz, false));
            return new BezahlCodeMasse(g + Abstand + breite, Math.Max(g, h), 0, 0);
        }
        // Below the code, the block is as wide as the wider of code and caption, and each line is
        // centred across that full width. Example: g 100 and a caption 130 wide give width 130
        // with the code at x 15.
        var (b, ht) = (Math.Max(g, breite), g + h);
        var links = (b - g) / 2;
        teile?.Add(new BezahlCodeMuster(links, 0, g));
        for (var z = 0; z < zeilen.Count; z++)
            teile?.Add(new BezahlCodeSchrift(zeilen[z], 0, g + SchlichtGroesse + 1 + z * SchlichtZeile, b, SchlichtGroesse, false, BezahlCodeFarbe.Schwarz, true));
        return new BezahlCodeMasse(b, ht, links, 0);
    }

    /// <summary>Ein Kasten mit dunklem Kopfbalken und hellem Wortlaut, darunter Code, Betrag und Zweck.</summary>
    private BezahlCodeMasse Kopfband(double g, List<BezahlCodeTeil>? teile)
    {
        // Takes the longest of header text (plus room for three gaps), amount, purpose and
        // discount lines, capped at 1.6 times the code size but never narrower than the code.
        // Longer text is wrapped by Umbruch or shrunk by Zeile.
        var breite = Math.Max(g, Math.Min(new[]
        {
            Breite(Gestaltung.Text, 7, true) + Abstand * 3, Breite(Inhalt.BetragText, 7.5, true), Breite(Inhalt.Verwendungszweck, 6, false),
        }.Concat(Inhalt.Skonto.Select(z => Breite(z, 5.5, false))).Max(), g * 1.6));
        // innen is the text width, and the box adds Innen padding on both sides.
        var (innen, kastenBreite) = (breite, breite + Innen * 2);
        var zeilen = Umbruch(Gestaltung.Text, 7, true, innen, 2);

        // The dark bar holds at most two wrapped header lines at 8 each plus 4, and the code
        // starts one point below it.
        var balken = 4 + zeilen.Count * SchlichtZeile;
        var codeOben = balken + 1;
        var links = (kastenBreite - g) / 2;
        var ht = codeOben;

        // Text parts are collected even when only sizes are wanted, because the running ht yields
        // the box height. Example: one header line and g 100 give bar 12, code at 13, amount at
        // 114, purpose at 123, and with one purpose line a height of 132.5.
        var texte = new List<BezahlCodeTeil>();
        for (var z = 0; z < zeilen.Count; z++)
            texte.Add(Zeile(zeilen[z], Innen, 2 + z * 8, innen, 7, true, BezahlCodeFarbe.Weiss, true));
        ht += g + 1;
        texte.Add(Zeile(Inhalt.BetragText, Innen, ht, innen, 7.5, true, BezahlCodeFarbe.Schwarz, true));
        ht += 9;
        foreach (var zeile in Umbruch(Inhalt.Verwendungszweck, 6, false, innen, 2))
        {
            texte.Add(Zeile(zeile, Innen, ht, innen, 6, false, BezahlCodeFarbe.Schwarz, true));
            ht += 7.5;
        }
        foreach (var zeile in Inhalt.Skonto)
        {
            texte.Add(Zeile(zeile, Innen, ht, innen, 5.5, false, BezahlCodeFarbe.Schwarz, true));
            ht += 7;
        }
        var hoehe = ht + 2;

        if (teile is not null)
        {
            teile.Add(new BezahlCodeFlaeche(0, 0, kastenBreite, hoehe, Innen, BezahlCodeFarbe.Weiss, Strich));
            teile.Add(new BezahlCodeFlaeche(0, 0, kastenBreite, balken, Innen, BezahlCodeFarbe.Schwarz, 0));
            // This square strip covers the lowest Innen points of the rounded bar, so the bar
            // meets the white body along a straight edge instead of with rounded lower corners.
            teile.Add(new BezahlCodeFlaeche(0, balken - Innen, kastenBreite, Innen, 0, BezahlCodeFarbe.Schwarz, 0));
            teile.Add(new BezahlCodeMuster(links, codeOben, g));
            // The texts come last in the list, after the fills they sit on.
            teile.AddRange(texte);
        }
        return new BezahlCodeMasse(kastenBreite, hoehe, links, codeOben);
    }

    /// <summary>Zweispaltig: links der Sepa-Code, rechts Wortlaut, Betrag und Zweck.</summary>
    private BezahlCodeMasse Quer(double g, List<BezahlCodeTeil>? teile)
    {
        // Die Textspalte wächst mit der längsten Zeile, in Grenzen.
        var breite = Math.Clamp(new[]
        {
            Breite(Gestaltung.Text, 7.5, true), Breite(Inhalt.BetragText, 7.5, true), Breite(Inhalt.Verwendungszweck, SchlichtGroesse, true),
        }.Concat(Inhalt.Skonto.Select(z => Breite(z, 5.5, false))).Max(), 50, Math.Max(50, g * 1.4));
        var kopf = Umbruch(Gestaltung.Text, 7.5, true, breite, 2);
        var zweck = Umbruch(Inhalt.Verwendungszweck, SchlichtGroesse, true, breite, 2);
        // This sum mirrors the drawing steps below: 9 per header line, a 3 gap, label 6, amount 9,
        // label 6, 8 per purpose line, and 2 plus 7 per discount line. Example: one header and one
        // purpose line without discounts give 41.
        var hoehe = kopf.Count * 9 + 3 + 6 + 9 + 6 + zweck.Count * 8 + (Inhalt.Skonto.Count > 0 ? 2 + Inhalt.Skonto.Count * 7 : 0);
        // The inner area is at least as tall as the code. Code and text block are each centred
        // vertically in it, with a 3-point margin around. Example: g 100 and text 41 give card
        // height 106, the code at 3 and the text starting at 32.5.
        var innenHoehe = Math.Max(g, hoehe);
        var wortLinks = 3 + g + 5;
        var wortBreite = breite;
        var kartenBreite = wortLinks + wortBreite + 3;
        var kartenHoehe = innenHoehe + 6;
        var codeOben = 3 + (innenHoehe - g) / 2;
        var textLinks = 3 + g + 5;
        var oben = 3 + (innenHoehe - hoehe) / 2;

        // Sizes only; these are the same values the drawing path returns.
        if (teile is null)
            return new BezahlCodeMasse(kartenBreite, kartenHoehe, 3, codeOben);

        teile.Add(new BezahlCodeFlaeche(0, 0, kartenBreite, kartenHoehe, Innen, BezahlCodeFarbe.Weiss, Strich));
        teile.Add(new BezahlCodeMuster(3, codeOben, g));
        foreach (var z in kopf)
        {
            teile.Add(Zeile(z, textLinks, oben, wortBreite, 7.5, true, BezahlCodeFarbe.Schwarz, false));
            oben += 9;
        }
        oben += 3;
        // Grey labels at size 5 head the amount and purpose values.
        teile.Add(Zeile("Betrag", textLinks, oben, wortBreite, 5, false, BezahlCodeFarbe.Grau, false));
        oben += 6;
        teile.Add(Zeile(Inhalt.BetragText, textLinks, oben, wortBreite, 7.5, true, BezahlCodeFarbe.Schwarz, false));
        oben += 9;
        teile.Add(Zeile("Verwendungszweck", textLinks, oben, wortBreite, 5, false, BezahlCodeFarbe.Grau, false));
        oben += 6;
        foreach (var z in zweck)
        {
            teile.Add(Zeile(z, textLinks, oben, wortBreite, SchlichtGroesse, true, BezahlCodeFarbe.Schwarz, false));
            oben += 8;
        }
        oben += 2;
        foreach (var z in Inhalt.Skonto)
        {
            teile.Add(Zeile(z, textLinks, oben, wortBreite, 5.5, false, BezahlCodeFarbe.Schwarz, false));
            oben += 7;
        }
        return new BezahlCodeMasse(kartenBreite, kartenHoehe, 3, codeOben);
    }

    /// <summary>
    /// Der Sepa-Code mit einem Pfeil zu einer gezeichneten Banking-App, darunter der Wortlaut.
    /// </summary>
    private BezahlCodeMasse Handy(double g, List<BezahlCodeTeil>? teile)
    {
        // The arrow takes 16 percent of the code size, but at least 12 points.
        var pfeilBreite = Math.Max(12, g * 0.16);
        // Die Zeichnung des Telefons ist in Punkt bei 110 Punkt Codegröße angelegt.
        var faktor = g / 110;
        // The phone outline spans 60 design units (drawn from 2 to 58). Example: g 110 gives
        // factor 1, arrow width 17.6 and total width 187.6.
        var gesamtBreite = g + pfeilBreite + 60 * faktor;
        var zeilen = Umbruch(Gestaltung.Text, SchlichtGroesse, true, gesamtBreite, 3);
        // The height adds 8 per wrapped line (at most three, across the full width) and 7 per
        // discount line below the code, plus 3 and 1 of spacing.
        var hoehe = g + 3 + zeilen.Count * 8 + Inhalt.Skonto.Count * 7 + 1;

        if (teile is null)
            return new BezahlCodeMasse(gesamtBreite, hoehe, 0, 0);

        teile.Add(new BezahlCodeMuster(0, 0, g));

        // Der Pfeil vom Code zum Telefon.
        var mitte = g / 2;
        var hx = g + 2;
        var vx = g + pfeilBreite - 2;
        teile.Add(new BezahlCodeLinie([(hx, mitte), (vx, mitte)], 1.4));
        // The arrowhead is two 4-point strokes meeting at the tip, and unlike the phone they are
        // not scaled with the code size.
        teile.Add(new BezahlCodeLinie([(vx - 4, mitte - 4), (vx, mitte), (vx - 4, mitte + 4)], 1.4));

        var handyLinks = g + pfeilBreite;
        // Phone body, a small dark bar and a dark title band with the white heading, all given in
        // design units that Kasten and Wort place and scale.
        teile.Add(Kasten(2, 2, 56, 106, 9, BezahlCodeFarbe.Weiss, Innen));
        teile.Add(Kasten(23, 7, 14, 3, 1.5, BezahlCodeFarbe.Schwarz));
        teile.Add(Kasten(7, 14, 46, 11, 0, BezahlCodeFarbe.Schwarz));
        teile.Add(Wort("Überweisung", 7, 21.5, 46, 5.6, true, BezahlCodeFarbe.Weiss, true));

        var iban = GiroCode.Kompakt(Inhalt.Iban);
        (string Name, string Wert)[] felder = [("Empfänger", Inhalt.Empfaenger), ("IBAN", iban.Length >= 8 ? $"{iban[..4]} {iban[4..8]} …" : iban), ("Betrag", Inhalt.BetragText.Replace(" EUR", " €", StringComparison.Ordinal)), ("Zweck", Inhalt.Verwendungszweck)];
        for (var i = 0; i < felder.Length; i++)
        {
            // Four fields, 12 units apart starting at 31, each with a grey label, an outlined
            // white box and a bold value.
            var ob = 31 + i * 12;
            teile.Add(Wort(felder[i].Name, 10, ob - 0.6, 40, 4.6, false, BezahlCodeFarbe.Grau, false));
            teile.Add(Kasten(9, ob + 1.5, 42, 7, 1.2, BezahlCodeFarbe.Weiss, 0.7));
            // The value is shortened against the scaled font size and box width, because Kuerze
            // measures in real points.
            teile.Add(Wort(Kuerze(felder[i].Wert, 4.8 * faktor, true, 38 * faktor), 11, ob + 6.6, 38, 4.8, true, BezahlCodeFarbe.Schwarz, false));
        }
        // A dark send button and a small bar at the bottom of the phone.
        teile.Add(Kasten(11, 83, 38, 9, 4.5, BezahlCodeFarbe.Schwarz));
        teile.Add(Wort("Senden", 11, 89.2, 38, 5.2, true, BezahlCodeFarbe.Weiss, true));
        teile.Add(Kasten(22, 100, 16, 3, 1.5, BezahlCodeFarbe.Schwarz));

        // Darunter der Wortlaut.
        var ht = g + 3;
        foreach (var z in zeilen)
        {
            teile.Add(Zeile(z, 0, ht, gesamtBreite, SchlichtGroesse, true, BezahlCodeFarbe.Schwarz, true));
            ht += 8;
        }
        foreach (var z in Inhalt.Skonto)
        {
            teile.Add(Zeile(z, 0, ht, gesamtBreite, 5.5, false, BezahlCodeFarbe.Schwarz, true));
            ht += 7;
        }
        return new BezahlCodeMasse(gesamtBreite, hoehe, 0, 0);

        // Ein Feld der Telefonzeichnung, auf die Codegröße gerechnet.
        BezahlCodeFlaeche Kasten(double x, double y, double b, double hh, double r, BezahlCodeFarbe? f, double strich = 0) =>
            new(handyLinks + x * faktor, y * faktor, b * faktor, hh * faktor, r * faktor, f, strich * faktor);

        // Wort takes the baseline directly, whereas Zeile derives it from a line's top.
        BezahlCodeSchrift Wort(string t, double x, double grundlinie, double b, double groesse, bool fett, BezahlCodeFarbe farbe, bool zentriert) =>
            new(t, handyLinks + x * faktor, grundlinie * faktor, b * faktor, groesse * faktor, fett, farbe, zentriert);
    }

    /// <summary>Eine Zeile, die in die Breite passt – notfalls schmaler statt über die Grenze hinaus.</summary>
    private static BezahlCodeSchrift Zeile(string text, double links, double oben, double breite, double groesse, bool fett, BezahlCodeFarbe farbe, bool mitte)
    {
        var b = Breite(text, groesse, fett);
        // An overlong text shrinks in proportion, but not below MindestSchrift (or its own size if
        // already smaller), so it may still overflow. Example: 80 wide at size 7 into 60 gives
        // 5.25, while into 40 it would give 3.5, which is raised to 5. The b > 0 test avoids
        // dividing by zero.
        var g = b > breite && b > 0 ? Math.Max(Math.Min(MindestSchrift, groesse), groesse * breite / b) : groesse;
        // oben is the line's top. The baseline lies 0.8 of the requested size plus 0.5 below it,
        // taken from the unshrunk size so a shrunk line keeps its baseline.
        return new BezahlCodeSchrift(text, links, oben + groesse * Strich + 0.5, breite, g, fett, farbe, mitte);
    }

    /// <summary>Bricht an den Leerzeichen um; die letzte erlaubte Zeile nimmt den Rest auf.</summary>
    internal static List<string> Umbruch(string text, double groesse, bool fett, double breite, int maxZeilen)
    {
        var zeilen = new List<string>();
        var akt = string.Empty;
        // Repeated spaces yield no empty words, and an empty or all-space text still returns one
        // empty line.
        var woerter = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < woerter.Length; i++)
        {
            var versuch = akt.Length == 0 ? woerter[i] : akt + " " + woerter[i];
            // A break needs a word already on the line, an overflow, and fewer than maxZeilen - 1
            // finished lines. So an overlong single word stays alone, and everything after the
            // last allowed break gathers on the final line, even if it overflows. Example: with
            // maxZeilen 2 and each word needing its own line, "a b c" gives "a" and "b c".
            if (akt.Length > 0 && Breite(versuch, groesse, fett) > breite && zeilen.Count < maxZeilen - 1)
            {
                zeilen.Add(akt);
                akt = woerter[i];
            }
            else akt = versuch;
        }
        zeilen.Add(akt);
        return zeilen;
    }

    /// <summary>Kürzt in Zeichen aufs Maß und hängt Auslassungspunkte an.</summary>
    private static string Kuerze(string text, double groesse, bool fett, double breite)
    {
        if (Breite(text, groesse, fett) <= breite)
            return text;
        // Tries ever shorter prefixes down to two characters, trimming trailing spaces before
        // adding the ellipsis. If none fits, the first character with an ellipsis is returned,
        // even if still too wide.
        for (var n = text.Length - 1; n > 1; n--)
        {
            var versuch = text[..n].TrimEnd() + "…";
            if (Breite(versuch, groesse, fett) <= breite)
                return versuch;
        }
        return text[..1] + "…";
    }

    // ---- Textbreiten -----------------------------------------------------------------------

    /// <summary>
    /// Breite eines Textes bei der Schriftgröße – mit PdfPig an der Helvetica gemessen,
    /// notfalls geschätzt.
    /// </summary>
    public static double Breite(string text, double groesse, bool fett)
    {
        // Empty text returns 0 without touching the cache or the PDF builder.
        if (text.Length is 0)
            return 0;
        // Gemessen wird immer gegen dieselbe Schrift bei 10 Punkt – der Anteil je Zeichen ist von
        // der Punktgröße unabhängig; so bleibt je (Text, Fett) ein einziger Messwert.
        return groesse * Breiten.GetOrAdd((text, fett), schluessel =>
        {
            // Ein Messdokument wird einmal gebaut (Schrift, Seite) und gehalten; ein paralleler
            // Zugriff läuft an der Sperre.
            lock (Messung)
            {
                try
                {
                    (PdfPageBuilder Seite, PdfDocumentBuilder.AddedFont Normal, PdfDocumentBuilder.AddedFont Fett) m;
                    // The measuring builder, with Helvetica, Helvetica-Bold and a 100 by 100 page,
                    // is created on first use under the lock and kept in _messer for all later
                    // calls.
                    if (_messer is null)
                    {
                        var dokument = new PdfDocumentBuilder();
                        var normal = dokument.AddStandard14Font(Standard14Font.Helvetica);
                        var fett = dokument.AddStandard14Font(Standard14Font.HelveticaBold);
                        _messer = m = (dokument.AddPage(100, 100), normal, fett);
                    }
                    else m = _messer.Value;
                    // The width runs from the leftmost to the rightmost letter edge at 10 points,
                    // divided by 10 to give width per point. Example: 45 wide at 10 points stores
                    // 4.5, which becomes 29.25 at 6.5 points.
                    var zeichen = m.Seite.MeasureText(schluessel.Text, 10, new PdfPoint(0, 0), schluessel.Fett ? m.Fett : m.Normal);
                    if (zeichen.Count > 0)
                        return (zeichen.Max(b => b.BoundingBox.Right) - zeichen.Min(b => b.BoundingBox.Left)) / 10;
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or NotSupportedException or KeyNotFoundException)
                {
                    // Dann gilt die Schätzung unten.
                }
                // When no letters come back or one of the listed exceptions occurs, the estimate
                // applies: 0.6 per character for bold and 0.55 otherwise, again as a per-point
                // factor.
                return schluessel.Text.Length * (schluessel.Fett ? 0.6 : 0.55);
            }
        });
    }

    /// <summary>
    /// Read and written only inside the Messung lock.
    /// </summary>
    private static (PdfPageBuilder Seite, PdfDocumentBuilder.AddedFont Normal, PdfDocumentBuilder.AddedFont Fett)? _messer;
    private static readonly object Messung = new();
    /// <summary>
    /// Entries are never removed, so the cache grows with each distinct text and boldness measured.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Text, bool Fett), double> Breiten = new();

    public const double Abstand = 2;          // Luft, in Punkt
    /// <summary>
    /// Besides frame strokes, Zeile uses this as the factor from a line's top down to its baseline.
    /// </summary>
    private const double Strich = 0.8;        // Rahmenbreite, in Punkt
    private const double Radius = 3;          // Ecken des Kastens
    private const double Innen = 3;           // Einzug des Inhalts
    private const double MindestSchrift = 5;  // kleinste Schriftgröße
    private const double SchlichtGroesse = 6.5; // Schriftgröße der Unterschrift
    /// <summary>
    /// 8 points, used as the line step for captions and for the Kopfband header bar.
    /// </summary>
    private const double SchlichtZeile = SchlichtGroesse + 1.5;  // Abstand zweier Zeilen

    /// <summary>
    /// Shared by all instances as the fallback content when the constructor receives null.
    /// </summary>
    public static BezahlCodeInhalt Beispiel { get; } = new("Ihre Firma", "DE89370400440532013000", string.Empty, 1234.56m, "Rechnung 12345", []);
}
