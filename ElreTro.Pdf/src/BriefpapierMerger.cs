using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Exceptions;
using UglyToad.PdfPig.Tokens;

namespace ElreTro.Pdf;

/// <summary>
/// Seitenweises Hinterlegen von Briefpapier unter (oder über) die Seiten eines Beleg-PDFs. Je Belegseite
/// wird die passende Briefpapierseite als Form-XObject proportional auf das Belegformat skaliert und
/// zentriert gezeichnet; Belegseiten ohne passende Briefpapierseite bleiben ohne Briefpapier. Briefpapier,
/// das nicht PDF/A-tauglich ist (Verschlüsselung/Kennwort, nicht eingebettete Schriften, DeviceCMYK), wird
/// nicht übernommen. Alles auf Bytestrom-/Dictionary-Ebene, ohne Neurendern.
/// </summary>

public static class BriefpapierMerger
{
    /// <summary>
    /// Prüft die im Briefpapier-Ordner hinterlegten PDFs für ein Profil/Drucker, je Briefpapier-Seite ein
    /// Eintrag. Blockierende Befunde (fehlende Datei, PDF ohne Seite, unlesbares PDF, Verschlüsselung, nicht
    /// eingebettete Schriften, CMYK) sperren die Zeile; Hinweise (Format nicht A4, Text mit fehlenden
    /// Zeichen) lassen die Zeile anwendbar.
    /// </summary>
    public static List<BriefpapierPruefung> PruefeDateien( Arbeitsumgebung umgebung, string profilName, string druckerName,
        BriefpapierEinstellungen briefpapier )
    {
        var ergebnis = new List<BriefpapierPruefung>();
        var briefpapierOrdner = umgebung.BriefpapierOrdnerVon( profilName, druckerName );

        foreach ( var seite in briefpapier.Seiten )
        {
            var anzeige = string.IsNullOrWhiteSpace( seite.Name ) ? seite.Datei : seite.Name;
            string pfad = Path.Combine( briefpapierOrdner, seite.Datei );
            if ( !File.Exists( pfad ) )
            {
                ergebnis.Add( new BriefpapierPruefung { Meldung = $"Datei nicht gefunden: {anzeige}", Blockiert = true } );
                continue;
            }

            try
            {
                Messzaehler.PdfGeoeffnet();
                using var doc = PdfDocument.Open( pfad );
                if ( doc.NumberOfPages == 0 )
                {
                    ergebnis.Add( new BriefpapierPruefung { Meldung = $"Datei enthält keine Seite: {anzeige}", Blockiert = true } );
                    continue;
                }

                var mangel = PdfAMangel( PdfATauglichkeit.Pruefe( doc ), anzeige );
                if ( mangel is not null )
                {
                    ergebnis.Add( new BriefpapierPruefung { Meldung = mangel, Blockiert = true } );
                    continue;
                }

                var box = doc.GetPage( 1 ).MediaBox.Bounds;
                double breite = box.Width, hoehe = box.Height;
                // The page size is in PDF points; A4 is about 595 x 842 pt, and a tolerance of 3 pt
                // absorbs rounding from different PDF producers.
                bool a4 = Math.Abs( breite - 595 ) < 3 && Math.Abs( hoehe - 842 ) < 3;
                var hinweise = new List<string>();
                // If a page box has zero or negative size, no format note is added, because such a
                // box cannot be scaled.
                if ( !a4 && Math.Min( breite, hoehe ) > 0 )
                    hinweise.Add( $"Seitenformat ist nicht A4 ({breite:N0}x{hoehe:N0} pt): {anzeige} - " +
                        "wird beim Merge proportional skaliert." );
                // Type3 fonts are left out of this check, so only other fonts with missing glyphs
                // produce the note.
                var fehlendeZeichen = PdfGlyphPruefung.Pruefe( doc ).Where( f => f.Art != "Type3" ).ToList();
                if ( fehlendeZeichen.Count > 0 )
                    hinweise.Add( $"Briefpapier {anzeige}: Text mit fehlenden Zeichen - die E-Rechnung ist damit nicht " +
                        "ganz PDF/A-konform (strenge Prüfprogramme melden Regel 6.2.11.8). Abhilfe: das " +
                        "Briefpapier neu als PDF speichern, z. B. aus Word mit „Speichern unter → PDF“ und " +
                        "der Option „PDF/A-kompatibel“." );
                // A row without findings still gets an entry with an empty message, so the list
                // keeps one entry per letterhead page, in order.
                ergebnis.Add( new BriefpapierPruefung { Meldung = string.Join( " ", hinweise ) } );
            }
            catch ( PdfDocumentEncryptedException )
            {
                ergebnis.Add( new BriefpapierPruefung { Meldung = Verschluesselt( anzeige ), Blockiert = true } );
            }
            catch ( Exception exc )
            {
                ergebnis.Add( new BriefpapierPruefung { Meldung = $"Datei ist kein lesbares PDF: {anzeige} ({exc.Message})", Blockiert = true } );
            }
        }
        return ergebnis;
    }

    /// <summary>Prüft die montagerelevanten Merkmale eines geöffneten Briefpapier-PDFs; null = tauglich.</summary>
    static string? PdfAMangel( PdfATauglichkeit.Befund befund, string anzeige )
    {
        if ( befund.Verschluesselt )
            return Verschluesselt( anzeige );
        if ( befund.NichtEingebettet.Count > 0 )
            return $"Briefpapier enthält nicht eingebettete Schriften ({string.Join( ", ", befund.NichtEingebettet )}) " +
                $"- für die E-Rechnung (PDF/A) nicht verwendbar: {anzeige}. Bitte das PDF mit eingebetteten " +
                "Schriften speichern, z. B. erneut über „Microsoft Print to PDF“ drucken.";
        if ( befund.Cmyk )
            return "Briefpapier verwendet CMYK-Farben (DeviceCMYK) - für die E-Rechnung (PDF/A mit sRGB-Farbprofil) " +
                $"nicht verwendbar: {anzeige}. Bitte als RGB-PDF speichern, z. B. erneut über „Microsoft Print to PDF“ drucken.";
        return null;
    }

    static string Verschluesselt( string anzeige ) =>
        "Briefpapier ist verschlüsselt oder kennwortgeschützt - für die E-Rechnung (PDF/A) nicht verwendbar: " +
        $"{anzeige}. Bitte eine ungeschützte Fassung hinterlegen.";

    /// <summary>
    /// Montiert Briefpapier zu den Belegseiten und schreibt das Ergebnis nach zielPdf. Belegseiten ohne
    /// passende (oder ohne taugliche) Briefpapier-Seite bleiben ohne Briefpapier. Fehler beim Bereinigen
    /// (weiße Flächen neutralisieren, WaWi-Grafiken entfernen) lassen die einzelne Seite unbereinigt - der
    /// Merge läuft weiter.
    /// </summary>
    public static BriefpapierErgebnis Verbinde( Arbeitsumgebung umgebung, string eingangsPdf, string zielPdf,
        string profilName, string druckerName, BriefpapierEinstellungen briefpapier )
    {
        var briefpapierOrdner = umgebung.BriefpapierOrdnerVon( profilName, druckerName );
        var warnungen = new List<string>();

        // Blockierte Zeilen werden nie verwendet - die betroffenen Seiten bleiben ohne Briefpapier. Es gelten
        // dieselben Regeln wie auf der Zuordnungs-Seite (PruefeDateien)
        var seitenstatus = PruefeDateien( umgebung, profilName, druckerName, briefpapier );
        var briefpapierPfade = new List<string?>();
        for ( int i = 0; i < briefpapier.Seiten.Count; i++ )
        {
            var pruefung = seitenstatus[i];
            if ( pruefung.Blockiert )
            {
                warnungen.Add(
                    $"Briefpapier-Seite {i + 1} ({AnzeigeName( briefpapier.Seiten[i] )}): {pruefung.Meldung}" +
                    " - betroffene Belegseiten bleiben ohne Briefpapier." );
                // A null entry keeps the indices of briefpapierPfade and quellen aligned with
                // briefpapier.Seiten, so a match index from TrefferFuer can be used on them
                // directly.
                briefpapierPfade.Add( null );
                continue;
            }
            briefpapierPfade.Add( Path.Combine( briefpapierOrdner, briefpapier.Seiten[i].Datei ) );
        }

        var filter = new Bereinigung();
        // Letterhead documents stay open until the final write, because forms built from them are
        // only written out in Abschliessen; they are disposed in finally even if the merge fails
        // partway.
        var quellen = new List<PdfDocument?>();
        try
        {
            foreach ( var pfad in briefpapierPfade )
            {
                if ( pfad is not null )
                    Messzaehler.PdfGeoeffnet();
                // Between the check and this open, a file can change or vanish; an exception here
                // aborts the whole merge, not just this letterhead page.
                quellen.Add( pfad is null ? null : PdfDocument.Open( pfad ) );
            }

            Messzaehler.PdfGeoeffnet();
            using var eingang = PdfDocument.Open( eingangsPdf );
            using var montage = new PdfSeitenMontage();
            // Formen cachen, damit Seiten desselben Briefpapiers dieselbe Form wiederverwenden
            var formvorlagen = new Dictionary<(int Doc, int Seite), PdfSeitenMontage.Form>();
            var letzteBelegseite = eingang.NumberOfPages;

            for ( int r = 0; r < eingang.NumberOfPages; r++ )
            {
                var belegseite = eingang.GetPage( r + 1 );
                var box = belegseite.MediaBox.Bounds;
                double breite = box.Width, hoehe = box.Height;

                int treffer = TrefferFuer( briefpapier, r + 1, letzteBelegseite, warnungen );
                PdfDocument? briefpapierDoc = treffer >= 0 ? quellen[treffer] : null;

                PdfSeitenMontage.Form? briefpapierForm = null;
                if ( briefpapierDoc is not null )
                {
                    // The receipt page number picks the letterhead page with the same number; if
                    // the letterhead is shorter, its last page is used, so with a 2-page
                    // letterhead, receipt pages 3, 4 and so on use page 2.
                    int bpseiteNr = Math.Min( r + 1, briefpapierDoc.NumberOfPages );
                    // The cache key is the pair of letterhead entry and page, so a form is built
                    // once and reused across receipt pages, instead of being copied into the
                    // output again for every page.
                    if ( !formvorlagen.TryGetValue( (treffer, bpseiteNr), out var form ) )
                        formvorlagen[(treffer, bpseiteNr)] = form = montage.FormAusSeite( briefpapierDoc, bpseiteNr, null );
                    briefpapierForm = form;

                    double bpBreite = form.Box.Width, bpHoehe = form.Box.Height;
                    // A relative deviation above 0.5 % in either dimension triggers a warning; for
                    // example, 612 pt against 595 pt is about 2.9 %.
                    if ( bpBreite > 0 && bpHoehe > 0 &&
                         ( Math.Abs( breite - bpBreite ) / bpBreite > 0.005 ||
                           Math.Abs( hoehe - bpHoehe ) / bpHoehe > 0.005 ) )
                        warnungen.Add( $"Seite {r + 1}: Briefpapierformat weicht vom Belegformat ab " +
                            $"({bpBreite:N0}x{bpHoehe:N0} pt statt {breite:N0}x{hoehe:N0} pt) - das Briefpapier " +
                            "wird proportional auf das Belegformat skaliert, damit Logo und Footer " +
                            "vollständig sichtbar bleiben." );
                }

                // The receipt is always drawn at scale 1 from the origin, and only the letterhead
                // is fitted around it.
                var belegForm = montage.FormAusSeite( eingang, r + 1, filter.FilterFuer( eingang, belegseite, briefpapier ) );
                var zeichnung = new List<(PdfSeitenMontage.Form Form, double Skala, double X, double Y)>();
                var belegzeichnung = (Form: belegForm, Skala: 1.0, X: 0.0, Y: 0.0);
                // Draw order decides what lies on top: in background mode the letterhead is added
                // first, so the receipt page covers it.
                if ( !briefpapier.ImVordergrund )
                {
                    ZeichneBriefpapier( zeichnung, briefpapierForm, breite, hoehe );
                    zeichnung.Add( belegzeichnung );
                }
                else
                {
                    zeichnung.Add( belegzeichnung );
                    ZeichneBriefpapier( zeichnung, briefpapierForm, breite, hoehe );
                }
                montage.Seite( breite, hoehe, belegseite.Rotation.Value, zeichnung );
            }

            filter.Melde( warnungen );
            File.WriteAllBytes( zielPdf, montage.Abschliessen( eingang.Information.Title ) );
        }
        finally
        {
            foreach ( var q in quellen )
                q?.Dispose();
        }

        return new BriefpapierErgebnis { ZielPdf = zielPdf, Warnungen = warnungen };
    }

    /// <summary>
    /// Fügt der Zeichnung das proportional auf das Belegformat skalierte, zentrierte Briefpapier hinzu, so
    /// dass es vollständig sichtbar bleibt. Ohne Briefpapier oder bei leerer Box geschieht nichts.
    /// </summary>
    static void ZeichneBriefpapier( List<(PdfSeitenMontage.Form Form, double Skala, double X, double Y)> zeichnung,
        PdfSeitenMontage.Form? briefpapierForm, double bSeite, double hSeite )
    {
        if ( briefpapierForm is not { } form || form.Box.Width <= 0 || form.Box.Height <= 0 )
            return;
        // Using the smaller of the two factors keeps the whole letterhead visible, and the
        // leftover space is split evenly on both sides; for example, 612x792 on 595x842 gives a
        // scale of 0.972, a height of about 770, and an offset of about 36 at the top and at the
        // bottom.
        double skalaFit = bSeite / form.Box.Width;
        double skalaHoeheFit = hSeite / form.Box.Height;
        double skala = Math.Min( skalaFit, skalaHoeheFit );
        double skaliertB = form.Box.Width * skala, skaliertH = form.Box.Height * skala;
        zeichnung.Add( (form, skala, (bSeite - skaliertB) / 2, (hSeite - skaliertH) / 2) );
    }

    /// <summary>
    /// Index der spezifischsten zutreffenden Briefpapier-Seite je Belegseite - -1 wenn keine passt. Mehrere
    /// passende: die spezifischste gewinnt, bei Gleichrang die frühere. Mehrere passende Seiten melden sich
    /// als Warnung.
    /// </summary>
    static int TrefferFuer( BriefpapierEinstellungen briefpapier, int seite, int letzteSeite, List<string> warnungen )
    {
        int gewinner = -1;
        int besteRang = -1;
        int passende = 0;
        for ( int i = 0; i < briefpapier.Seiten.Count; i++ )
        {
            var s = briefpapier.Seiten[i];
            if ( !s.Trifft( seite, letzteSeite ) )
                continue;
            passende++;
            int rang = Rang( s.Zuordnung );
            // Only a strictly higher rank replaces the current winner, so when ranks are equal the
            // earlier entry wins.
            if ( gewinner < 0 || rang > besteRang )
            {
                gewinner = i;
                besteRang = rang;
            }
        }
        // The warning is added once for every receipt page that has more than one match.
        if ( passende > 1 && gewinner >= 0 )
            warnungen.Add( $"Seite {seite}: Mehrere Briefpapier-Seiten passen - {AnzeigeName( briefpapier.Seiten[gewinner] )} gewinnt " +
                "(konkretere Zuordnung, bei Gleichrang der fruehere Eintrag)." );
        return gewinner;
    }

    /// <summary>
    /// Specific assignments such as the first page or a page range outrank "last" and "following
    /// pages", which in turn outrank "all"; any unknown value gets rank 0 and only wins if nothing
    /// else matches.
    /// </summary>
    static int Rang( BriefpapierZuordnung zuordnung ) => zuordnung switch
    {
        BriefpapierZuordnung.GenauDieseSeite or BriefpapierZuordnung.VonBis => 4,
        BriefpapierZuordnung.LetzteSeite => 3,
        BriefpapierZuordnung.AbDieserSeite => 2,
        BriefpapierZuordnung.AlleSeiten => 1,
        _ => 0,
    };

    static string AnzeigeName( BriefpapierSeiteEinstellungen seite ) =>
        string.IsNullOrWhiteSpace( seite.Name ) ? seite.Datei : seite.Name;

    /// <summary>
    /// Entscheidet, ob eine Grafik des Belegdokuments wegfällt: bei „Alle“ immer, bei „Nur in der
    /// Briefpapierzone“ nur Grafiken, die ganz im oberen Viertel oder im unteren Bereich der Seite liegen
    /// oder mindestens die halbe Seite bedecken.
    /// </summary>
    internal static bool GrafikFaelltWeg( GrafikenEntfernen modus, PdfRectangle bild, PdfRectangle seite )
    {
        if ( modus == GrafikenEntfernen.Alle )
            return true;
        if ( modus != GrafikenEntfernen.KopfUndFuss || seite.Height <= 0 || seite.Width <= 0 )
            return false;
        // The PDF y axis grows upward, so a graphic whose bottom edge lies at 75 % of the height
        // or above sits entirely in the top quarter. The 0.5 pt tolerance lets graphics lying
        // exactly on the boundary still count.
        bool imKopf = bild.Bottom >= seite.Bottom + seite.Height * 0.75 - 0.5;
        // A top edge at or below 15 % of the height means the graphic lies entirely within the
        // bottom band.
        bool imFuss = bild.Top <= seite.Bottom + seite.Height * 0.15 + 0.5;
        // ix and iy are the width and height of the overlap with the page; if either is zero or
        // negative, there is no overlap.
        double ix = Math.Min( bild.Right, seite.Right ) - Math.Max( bild.Left, seite.Left );
        double iy = Math.Min( bild.Top, seite.Top ) - Math.Max( bild.Bottom, seite.Bottom );
        // For example, on A4 the area 595*842 is about 501,000 pt², so the graphic's visible part
        // must cover at least about 250,500 pt².
        bool ueberwiegend = ix > 0 && iy > 0 && ix * iy >= seite.Width * seite.Height * 0.5;
        return imKopf || imFuss || ueberwiegend;
    }

    /// <summary>
    /// Ressourcennamen (Resources/XObject) der Pixelbilder einer Seite - die Ressourcen werden wie üblich
    /// über die /Pages-Knoten geerbt.
    /// </summary>
    static HashSet<string> BildNamen( PdfDocument quelle, Page seite )
    {
        var namen = new HashSet<string>( StringComparer.Ordinal );
        var geerbt = PdfSeitenMontage.Geerbt( quelle, seite.Dictionary, NameToken.Resources );
        // Resources can be inherited from a parent node in the /Pages tree, which is why the
        // lookup goes through Geerbt. If there are no resources or no XObject dictionary, the
        // result is an empty set, and then no image gets removed.
        if ( geerbt is null ||
             PdfSeitenMontage.Aufloesen( quelle, geerbt ) is not DictionaryToken ressourcen ||
             !ressourcen.Data.TryGetValue( NameToken.Xobject.Data, out var xZeiger ) )
            return namen;

        if ( PdfSeitenMontage.Aufloesen( quelle, xZeiger ) is not DictionaryToken xobjekte )
            return namen;

        foreach ( var (name, zeiger) in xobjekte.Data )
        {
            if ( PdfSeitenMontage.Aufloesen( quelle, zeiger ) is not StreamToken strom )
                continue;
            // Only XObjects with the subtype Image are collected; form XObjects are kept.
            if ( strom.StreamDictionary.Data.TryGetValue( NameToken.Subtype.Data, out var stZeiger ) &&
                 PdfSeitenMontage.Aufloesen( quelle, stZeiger ) is NameToken st && st == NameToken.Image )
                namen.Add( name );
        }
        return namen;
    }

    /// <summary>
    /// Bereinigung des Belegbilds nach den Vorgaben (weiße Flächen neutralisieren, WaWi-Grafiken entfernen).
    /// Zählt Bereinigungen und Störungen eines Laufs für die abschließende Meldung.
    /// </summary>
    sealed class Bereinigung
    {
        int _flaechen, _bilder, _stoerungen;

        /// <summary>
        /// Bereinigungsfilter für eine Beleg-Quellseite; null wenn keine Vorgabe aktiv ist - dann übernimmt
        /// die Montage die Seite 1:1.
        /// </summary>
        public Func<byte[], byte[]>? FilterFuer( PdfDocument quelle, Page seite, BriefpapierEinstellungen briefpapier )
        {
            var modus = briefpapier.GrafikenEntfernen;
            if ( !briefpapier.WeisseFlaechenEntfernen && modus == GrafikenEntfernen.Keine )
                return null;

            var box = seite.MediaBox.Bounds;
            var optionen = new PdfBelegFilter.Optionen(
                briefpapier.WeisseFlaechenEntfernen,
                modus == GrafikenEntfernen.Keine ? new HashSet<string>() : BildNamen( quelle, seite ),
                modus == GrafikenEntfernen.Keine ? null : bild => GrafikFaelltWeg( modus, bild, box ) );
            return roh => Filtere( roh, optionen );
        }

        byte[] Filtere( byte[] roh, PdfBelegFilter.Optionen optionen )
        {
            if ( !PdfBelegFilter.Filter( roh, optionen, out var ergebnis ) )
            {
                // If filtering fails, the unchanged stream is used and the failure is only
                // counted, so the merge continues.
                _stoerungen++;
                return roh;
            }
            _flaechen += ergebnis.Flaechen;
            _bilder += ergebnis.Bilder;
            // When nothing was removed, the original bytes are kept rather than a re-serialised
            // stream.
            return ergebnis.Flaechen + ergebnis.Bilder == 0 ? roh : ergebnis.Strom;
        }

        public void Melde( List<string> warnungen )
        {
            if ( _flaechen > 0 )
                warnungen.Add( $"Beleg: {_flaechen} weisse Hintergrundflaeche(n) neutralisiert - " +
                    "das WaWi-PDF haette sonst das Briefpapier uebermalt (Logo/Footer unsichtbar)." );
            if ( _bilder > 0 )
                warnungen.Add( $"Beleg: {_bilder} mitgedruckte Grafik(en) der Warenwirtschaft weggelassen - " +
                    "es gilt das hinterlegte Briefpapier." );
            if ( _stoerungen > 0 )
                warnungen.Add( $"Beleg: {_stoerungen} Seite(n) konnten nicht bereinigt werden - weisse Flaechen " +
                    "bzw. Grafiken der Warenwirtschaft blieben stehen, das Briefpapier kann teilweise verdeckt sein." );
        }
    }
}
