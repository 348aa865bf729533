using System;
using System.Collections.Generic;
using System.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Graphics;
using UglyToad.PdfPig.Graphics.Operations;
using UglyToad.PdfPig.Parser;
using UglyToad.PdfPig.Tokens;

namespace ElreTro.Pdf;

/// <summary>
/// Prüft, ob ein PDF die Eigenschaften aufweist, die der bestehende Weg der Rechnungs-Einbettung
/// voraussetzt: keine Verschlüsselung, ausschließlich eingebettete Schriften und kein CMYK.
/// </summary>
internal static class PdfATauglichkeit
{
    private static readonly string[] SchriftDateien = ["FontFile", "FontFile2", "FontFile3"];
    private static readonly NameToken DeviceCmyk = NameToken.Create("DeviceCMYK");

    internal sealed record Befund(bool Verschluesselt, IReadOnlyList<string> NichtEingebettet, bool Cmyk)
    {
        /// <summary>
        /// Tauglich ist ein PDF, das unverschlüsselt ist, nur eingebettete Schriften nutzt und kein CMYK enthält.
        /// </summary>
        public bool Tauglich => !Verschluesselt && NichtEingebettet.Count == 0 && !Cmyk;
    }

    public static Befund Pruefe(PdfDocument dokument)
    {
        if (dokument.IsEncrypted)
        {
            // An encrypted file is not examined further, so fonts and colours are reported empty
            // and false.
            return new Befund(Verschluesselt: true, NichtEingebettet: [], Cmyk: false);
        }

        // Sorted with ordinal comparison so each missing font name is reported once, in a stable
        // order.
        var schriften = new SortedSet<string>(StringComparer.Ordinal);
        // Resource dictionaries shared by several pages or forms are checked only once; this also
        // stops a form that references itself from recursing forever.
        var ressourcenGesehen = new HashSet<IToken>();
        var cmyk = false;
        for (var seite = 1; seite <= dokument.NumberOfPages; seite++)
        {
            var page = dokument.GetPage(seite);
            // Resources may be inherited from a parent page tree node, so the page dictionary
            // alone is not enough.
            var ressourcen = PdfSeitenMontage.Geerbt(dokument, page.Dictionary, NameToken.Resources);
            if (ressourcen is not null)
            {
                cmyk |= PruefeRessourcen(dokument, ressourcen, schriften, ressourcenGesehen);
            }

            // Ein direkter Seiteninhalt kann CMYK setzen, ohne selbst einen Farbraum-Eintrag zu benötigen
            // (z.B. "0 0 0 1 k").
            cmyk |= page.Operations.Any(SetztCmyk);
        }

        return new Befund(Verschluesselt: false, NichtEingebettet: [.. schriften], Cmyk: cmyk);
    }

    private static bool SetztCmyk(IGraphicsStateOperation op) =>
        op is SetNonStrokeColorDeviceCmyk or SetStrokeColorDeviceCmyk
            || (op is SetNonStrokeColorSpace { Name: var nicht } && nicht == DeviceCmyk)
            || (op is SetStrokeColorSpace { Name: var strich } && strich == DeviceCmyk);

    private static bool PruefeRessourcen(PdfDocument dokument, IToken token, SortedSet<string> schriften, HashSet<IToken> gesehen)
    {
        // An already seen or unresolvable resource entry counts as free of CMYK and adds no fonts.
        if (!gesehen.Add(token) || PdfSeitenMontage.Aufloesen(dokument, token) is not DictionaryToken ressourcen)
        {
            return false;
        }

        var cmyk = false;

        // Schrift, die nur referenziert wird, ohne Glyphendaten eingebettet zu haben.
        foreach (var wert in Eintraege(dokument, ressourcen, NameToken.Font))
        {
            PruefeSchrift(dokument, wert, schriften);
        }

        // Benannte Farbräume der Ressourcen.
        foreach (var wert in Eintraege(dokument, ressourcen, NameToken.ColorSpace))
        {
            cmyk |= IstCmyk(dokument, wert);
        }

        foreach (var wert in Eintraege(dokument, ressourcen, NameToken.Shading))
        {
            cmyk |= FarbraumIstCmyk(dokument, wert);
        }

        foreach (var wert in Eintraege(dokument, ressourcen, NameToken.Xobject))
        {
            // An XObject that resolves to anything other than a stream carries no subtype or
            // colour space to check.
            if (wert is not StreamToken strom)
            {
                continue;
            }

            var worterbuch = strom.StreamDictionary;
            string? art = worterbuch.Data.TryGetValue(NameToken.Subtype.Data, out var artWert)
                && PdfSeitenMontage.Aufloesen(dokument, artWert) is NameToken benannt ? benannt.Data : null;
            // Image colour space is checked directly; a form's own content can set CMYK like a
            // page's ("0 0 0 1 k"); other subtypes are left alone.
            if (art == "Image")
            {
                cmyk |= FarbraumIstCmyk(dokument, worterbuch);
            }
            else if (art == "Form")
            {
                var parser = new PageContentParser(ReflectionGraphicsStateOperationFactory.Instance, StackDepthGuard.Infinite, true);
                cmyk |= parser.Parse(1, new MemoryInputBytes(PdfSeitenMontage.Dekodiere(dokument, strom)), PdfGlyphPruefung.StillesLog.Instanz).Any(SetztCmyk);
                // Formulare duerfen eigene Ressourcen tragen; das vererbt nichts, also direkt pruefen.
                if (worterbuch.Data.TryGetValue(NameToken.Resources.Data, out var formRessourcen))
                    cmyk |= PruefeRessourcen(dokument, formRessourcen, schriften, gesehen);
            }
        }

        return cmyk;
    }

    private static void PruefeSchrift(PdfDocument dokument, IToken token, SortedSet<string> schriften)
    {
        if (token is not DictionaryToken schrift)
        {
            return;
        }

        var art = Name(dokument, schrift, NameToken.Subtype) ?? string.Empty;

        // Type3 bettet Glyphen als Zeichnung ein; ein FontFile gibt es gar nicht.
        if (art == "Type3")
        {
            return;
        }

        // Fonts without a BaseFont are collected under one shared name, so several of them show up
        // as a single entry.
        var name = Name(dokument, schrift, NameToken.BaseFont) ?? "unbenannt";

        if (art == "Type0")
        {
            // Zusammengesetzte Schrift: das FontFile sitzt am Nachkommen, nicht am Wörterbuch selbst.
            if (schrift.Data.TryGetValue(NameToken.DescendantFonts.Data, out var nachfolger)
                && PdfSeitenMontage.Aufloesen(dokument, nachfolger) is ArrayToken nachfolgerListe
                && nachfolgerListe.Data.Count > 0
                && PdfSeitenMontage.Aufloesen(dokument, nachfolgerListe.Data[0]) is DictionaryToken erster)
            {
                schrift = erster;
            }
            else
            {
                schriften.Add(name);
                return;
            }
        }

        // A font counts as embedded only if its descriptor carries one of FontFile, FontFile2 or
        // FontFile3; a missing or unresolvable descriptor counts as not embedded.
        if (!schrift.Data.TryGetValue(NameToken.FontDescriptor.Data, out var deskriptorWert)
            || PdfSeitenMontage.Aufloesen(dokument, deskriptorWert) is not DictionaryToken deskriptor
            || !SchriftDateien.Any(deskriptor.Data.ContainsKey))
        {
            schriften.Add(name);
        }
    }

    /// <summary>
    /// Only a ColorSpace entry directly on the dictionary is considered; a shading or image without
    /// one counts as not CMYK.
    /// </summary>
    private static bool FarbraumIstCmyk(PdfDocument dokument, IToken token)
        => token is DictionaryToken inhalt
        && inhalt.Data.TryGetValue(NameToken.ColorSpace.Data, out var farbraum)
        && IstCmyk(dokument, farbraum);

    private static bool IstCmyk(PdfDocument dokument, IToken token)
    {
        var geloest = PdfSeitenMontage.Aufloesen(dokument, token);

        // Direkter Name wie DeviceCMYK.
        if (geloest is NameToken name)
        {
            return name == DeviceCmyk;
        }

        // Indiziert /Indexed [Basis Hochwert Karte] oder DeviceN /DeviceN [Name … Alt Tinttransform].
        return geloest is ArrayToken liste
            && liste.Data.Skip(1).Any(t => PdfSeitenMontage.Aufloesen(dokument, t) is NameToken n && n == DeviceCmyk);
    }

    private static IEnumerable<IToken> Eintraege(PdfDocument dokument, DictionaryToken ressourcen, NameToken art)
    {
        if (!ressourcen.Data.TryGetValue(art.Data, out var wert) || PdfSeitenMontage.Aufloesen(dokument, wert) is not DictionaryToken eintraege)
        {
            return [];
        }

        // Values are resolved here so callers can match on dictionaries and streams instead of
        // indirect references.
        return eintraege.Data.Values.Select(t => PdfSeitenMontage.Aufloesen(dokument, t));
    }

    private static string? Name(PdfDocument dokument, DictionaryToken dict, NameToken schluessel)
        => dict.Data.TryGetValue(schluessel.Data, out var wert)
           && PdfSeitenMontage.Aufloesen(dokument, wert) is NameToken name ? name.Data : null;
}
