using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Messwert = ElreTro.Core.Messzaehler;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.DocumentLayoutAnalysis.WordExtractor;

namespace ElreTro.Extraction;

/// <summary>
/// Extrahiert Text mit Position aus einem PDF — auf das Nötige reduziert: alle Wörter inkl. Koordinaten,
/// je Seite Breite und Höhe, Zeilengruppierung. Die Koordinaten sind PDF-Originalpunkte mit Ursprung unten links.
/// </summary>
public sealed class PdfTextExtraktor : IDisposable
{
    /// <summary>Teil des Cache-Schlüssels für das abgeleitete Ergebnis der Textebene.</summary>
    private const string TextArt = "text";

    /// <summary>
    /// Stays unassigned when the constructor taking a path finds a cached result; every reader of
    /// this field first checks whether the cached result is present.
    /// </summary>
    private readonly PdfDocument _document;

    /// <summary>
    /// Prüfsumme der geöffneten Datei — Schlüssel im Zwischenspeicher.
    /// <c>null</c>, wenn das PDF aus einem Stream kommt (keine Datei auf der Platte, kein Schlüssel).
    /// </summary>
    private readonly string? _pruefsumme;

    /// <summary>
    /// Das je Quelle abgeleitete Ergebnis — Wörter mit Koordinaten, je Seite Breite und Höhe
    /// sowie Producer und Creator der Datei.
    /// </summary>
    private Inhalt? _inhalt;

    public PdfTextExtraktor(Stream stream)
    {
        // Counted before opening, so a document that fails to open is still counted.
        Messwert.PdfGeoeffnet();
        _document = PdfDocument.Open(stream);
    }

    /// <summary>
    /// Öffnet eine Datei — das Ergebnis kommt vom Zwischenspeicher je Prüfsumme, sonst wird das PDF frisch geöffnet.
    /// </summary>
    public PdfTextExtraktor(string pfad)
    {
        // The whole file is read once; the same bytes feed the checksum and the parser, so the
        // file is not read twice.
        byte[] bytes = File.ReadAllBytes(pfad);
        _pruefsumme = PdfDateiCache.Pruefsumme(bytes);

        // A cached value of any other type is ignored and the file is opened afresh.
        if (PdfDateiCache.Versuche(
                PdfDateiCache.Schluessel(TextArt, _pruefsumme),
                out object? wert)
            && wert is Inhalt inhalt)
        {
            _inhalt = inhalt;
            // Returning here leaves the document unopened; Dispose copes with that through the
            // null check.
            return;
        }

        Messwert.PdfGeoeffnet();
        _document = PdfDocument.Open(bytes);
    }

    public static PdfTextExtraktor AusDatei(string pfad) => new(pfad);

    /// <summary>
    /// Ob die Datei sich als PDF öffnen lässt (existiert sie und ist sie ein lesbares PDF).
    /// </summary>
    public static bool IstLesbar(string pfad)
    {
        try
        {
            using PdfTextExtraktor ex = AusDatei(pfad);
            // Reading the width forces the first page to be parsed, so a file that opens but has a
            // broken page still counts as unreadable.
            return ex.SeitenBreite > 0;
        }
        catch (Exception exc)
        {
            // Any failure, including a missing file, is logged and reported as unreadable, never
            // thrown.
            ElreTro.Core.Protokoll.Info($"PDF nicht lesbar ({Path.GetFileName(pfad)}): {exc.GetType().Name}: {exc.Message}");
            return false;
        }
    }

    /// <summary>Producer und Creator der PDF-Datei (Document Information) — leer, wenn nicht vorhanden.</summary>
    public (string Producer, string Creator) Herkunft => _inhalt is null
        ? LeseHerkunft(_document)
        : (_inhalt.Producer, _inhalt.Creator);

    private static (string Producer, string Creator) LeseHerkunft(PdfDocument document)
    {
        try
        {
            DocumentInformation? info = document.Information;
            return (info?.Producer ?? string.Empty, info?.Creator ?? string.Empty);
        }
        catch (Exception exc) when (exc is InvalidOperationException or ArgumentException)
        {
            // Nicht jede Datei, die PdfPig öffnet, hat eine lesbare Document Information.
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>Anzahl der Seiten — vom gemerkten Ergebnis, sonst von der geöffneten Datei.</summary>
    public int Seitenzahl => _inhalt?.Seiten.Count ?? _document.NumberOfPages;

    /// <summary>Breite der ersten Seite in PDF-Punkten (etwa 595 × 842 für A4).</summary>
    public double SeitenBreite => SeitenGroesse(1).b;

    /// <summary>Höhe der ersten Seite in PDF-Punkten.</summary>
    public double SeitenHoehe => SeitenGroesse(1).h;

    /// <summary>
    /// Breite und Höhe der angegebenen Seite in PDF-Punkten — vom gemerkten Ergebnis, wenn vorhanden,
    /// sonst von der geöffneten Datei.
    /// </summary>
    public (double b, double h) SeitenGroesse(int seite)
    {
        if (_inhalt is not null)
        {
            // Both checks mirror the one-based page numbers of the opened document, so cached and
            // fresh results fail alike on a bad page number.
            ArgumentOutOfRangeException.ThrowIfLessThan(seite, 1);
            ArgumentOutOfRangeException.ThrowIfGreaterThan(seite, _inhalt.Seiten.Count);

            return _inhalt.Seiten[seite - 1];
        }

        Page page = _document.GetPage(seite);
        return (page.Width, page.Height);
    }

    /// <summary>Alle Textwörter aller Seiten mit Position.</summary>
    public IReadOnlyList<TextWort> ExtrahiereAlleWoerter()
    {
        // Only the first call parses the document; later calls, and instances built from the
        // cache, return the remembered list.
        if (_inhalt is null)
        {
            var woerter = new List<TextWort>();
            var seiten = new List<(double, double)>();

            // Vektor-Striche der Seite, gemeinsam mit dem Text gelesen.
            var striche = new List<Blockmodell.VektorSeite>();

            foreach (Page page in _document.GetPages())
            {
                seiten.Add((page.Width, page.Height));
                woerter.AddRange(ExtrahiereSeite(page));

                try
                {
                    // Once one page has failed, the list is null and the null-conditional skips
                    // the remaining pages, so strokes are never stored for only part of the pages.
                    striche?.Add(Blockmodell.Striche(page));
                }
                catch (Exception exc)
                {
                    // Ohne Vektor-Striche weiter.
                    striche = null;
                    ElreTro.Core.Protokoll.Warnung($"Vektor-Striche nicht lesbar: {exc.GetType().Name}: {exc.Message}");
                }
            }

            (string producer, string creator) = LeseHerkunft(_document);
            // Built before caching so that the size and origin properties use this result from now
            // on.
            _inhalt = new Inhalt(woerter.AsReadOnly(), seiten.AsReadOnly(), producer, creator);

            // Gemerkt im Zwischenspeicher — nur, wenn eine Prüfsumme vorliegt.
            if (_pruefsumme is not null)
            {
                // Stream-based instances have no checksum and are never cached.
                PdfDateiCache.Merke(
                    PdfDateiCache.Schluessel(TextArt, _pruefsumme),
                    _inhalt);

                // Die Vektor-Striche unter derselben Prüfsumme — nur vollständig gemerkt.
                if (striche is not null)
                {
                    Blockmodell.MerkeStriche(_pruefsumme, striche.AsReadOnly());
                }
            }
        }

        return _inhalt.Woerter;
    }

    private static List<TextWort> ExtrahiereSeite(Page page)
    {
        // WordExtractor leitet Zeichenabstände aus x-Koordinaten + Schriftgröße ab —
        // räumliche Einordnung, kein Whitespace-Splitting. Tabellen-Nachbarzellen bleiben getrennt.
        IEnumerable<Word> words = NearestNeighbourWordExtractor.Instance.GetWords(OhneDoppelteBuchstaben(page.Letters));

        // Coordinates are kept in PDF points with the origin at the bottom left, so a larger Y
        // lies higher on the page.
        return TextBereinigung.Bereinige(words.Select(w => new TextWort(
            w.Text,
            page.Number,
            w.BoundingBox.Left,
            w.BoundingBox.Bottom,
            w.BoundingBox.Width,
            w.BoundingBox.Height)));
    }

    /// <summary>
    /// Entfernt Buchstaben, die mit demselben Wert am selben Punkt doppelt stehen.
    /// Leerzeichen bleiben immer erhalten.
    /// </summary>
    internal static IReadOnlyList<Letter> OhneDoppelteBuchstaben(IReadOnlyList<Letter> buchstaben)
    {
        var gesehen = new HashSet<(string Wert, long X, long Y)>();
        var ohne = new List<Letter>(buchstaben.Count);

        foreach (Letter letter in buchstaben)
        {
            // Whitespace letters skip the set and are always kept, even when repeated at the same
            // spot.
            if (!string.IsNullOrWhiteSpace(letter.Value)
                && !gesehen.Add((letter.Value, (long)Math.Round(letter.StartBaseLine.X * 10), (long)Math.Round(letter.StartBaseLine.Y * 10))))
            {
                continue;
            }

            ohne.Add(letter);
        }

        // Returns the input list itself when nothing was removed, so no copy is made in the common
        // case.
        return ohne.Count == buchstaben.Count ? buchstaben : ohne;
    }

    /// <summary>
    /// Gruppiert Wörter in Zeilen (gleiche Seite, ähnliche Y-Koordinate), innerhalb je sortiert von links nach rechts.
    /// Zeilen in PDF-Reihenfolge: oben nach unten (absteigend im Y).
    /// </summary>
    public static IReadOnlyList<List<TextWort>> GruppiereNachZeilen(IEnumerable<TextWort> woerter, double toleranz = 2.0)
    {
        var zeilen = new List<List<TextWort>>();
        var alle = woerter.ToList();

        // Leerzeichen-Wörter bilden keine eigene Zeile — sie werden nachträglich der passenden Zeile zugeordnet.
        var leerzeichen = alle.Where(w => string.IsNullOrWhiteSpace(w.Text)).ToList();

        // Sorting by descending Y within each page puts the lines top to bottom, and each line
        // collects neighbours as they come.
        foreach (TextWort wort in alle.Where(w => !string.IsNullOrWhiteSpace(w.Text)).OrderBy(w => w.Seite).ThenByDescending(w => w.Y).ThenBy(w => w.X))
        {
            List<TextWort>? zeile = zeilen.LastOrDefault();

            // The tolerance is measured against the first word of the line, not the last, so a
            // slow drift in Y cannot stretch a line without limit.
            if (zeile is not null && zeile[0].Seite == wort.Seite && Math.Abs(zeile[0].Y - wort.Y) <= toleranz)
            {
                zeile.Add(wort);
            }
            else
            {
                zeilen.Add([wort]);
            }
        }

        foreach (TextWort leer in leerzeichen)
        {
            // A space with no matching line is dropped.
            zeilen.FirstOrDefault(z => z[0].Seite == leer.Seite && Math.Abs(z[0].Y - leer.Y) <= toleranz)?.Add(leer);
        }

        foreach (List<TextWort>? zeile in zeilen)
        {
            // Sorting again is needed because spaces were appended after the visible words.
            zeile.Sort((a, b) => a.X.CompareTo(b.X));
        }

        return zeilen;
    }

    public void Dispose() => _document?.Dispose();

    /// <summary>
    /// Das je Quelle abgeleitete Ergebnis der Textebene — im Zwischenspeicher je Prüfsumme geteilt.
    /// </summary>
    private sealed record Inhalt(
        IReadOnlyList<TextWort> Woerter,
        IReadOnlyList<(double b, double h)> Seiten,
        string Producer,
        string Creator);
}
