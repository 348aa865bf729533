/*
 * Renders an ERechnungBeleg with PdfPig as PDF bytes. The output has a sender line, the recipient
 * address with header fields beside it, a table of positions, a right-aligned totals block,
 * payment and contact details, and a closing note. Erzeuge first tries an embedded TrueType font
 * read from disk. If PdfPig throws one of three exception types, it rebuilds the whole document
 * with Helvetica. The nested Schreiber holds the current page and a vertical cursor Y that moves
 * downward. Each of its writing methods reserves space first, starting a new A4 page if needed,
 * then lowers Y and places text cleaned for the chosen font.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ElreTro.Core;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
namespace ElreTro.Pdf
{
    /// <summary>
    /// Erzeugt die lesbare Darstellung einer E-Rechnung als PDF: Briefkopf,
    /// Positionen, Summen und Steuern, Zahlungs- und Kontaktangaben.
    /// </summary>
    public static class ERechnungBelegPdf
    {
        /// <summary>
        /// Page margin used for the top, bottom and left edge; Breite is the writable width, so the
        /// right edge lies at 50 + 495 = 545, the same x as the last column in Spaltenlage.
        /// </summary>
        private const double Rand = 50;
        private const double Breite = 495;
        private const double Schrift = 9.5;
        private const double Klein = 8;

        /// <summary>
        /// Erzeugt das PDF mit einer eingebetteten Schrift; scheitert das, wird es mit
        /// einer Standardschrift erzeugt, in der die Umlaute umschrieben werden.
        /// </summary>
        /// <param name="b">Der Beleg.</param>
        /// <param name="quelle">Die Quelle, die im Hinweis am Ende genannt wird.</param>
        /// <returns>Die PDF-Bytes.</returns>
        public static byte[] Erzeuge(ERechnungBeleg b, string? quelle = null)
        {
            // The fallback builds a fresh document with a new builder, so nothing from the failed
            // attempt is kept; other exception types propagate to the caller.
            try { return Erzeuge(b, quelle, true); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IndexOutOfRangeException)
            {
                return Erzeuge(b, quelle, false);
            }
        }

        private static byte[] Erzeuge(ERechnungBeleg b, string? quelle, bool eingebettet)
        {
            var builder = new PdfDocumentBuilder();
            builder.DocumentInformation.Title = $"{b.Belegart} {b.Nummer}".Trim();
            builder.DocumentInformation.Producer = "E-Rechnungsfux";
            // Umlaute is true only when a TrueType font was loaded and decides whether Schreiber
            // transliterates German letters.
            var (normalSchrift, fettSchrift, umlaute) = Schriften(builder, eingebettet);
            var s = new Schreiber(builder, normalSchrift, fettSchrift, umlaute);
            var w = b.Waehrung;

            // Briefkopf des Verkäufers, darunter der Empfänger; rechts die Kopfangaben.
            s.Zeile(string.Join(" · ", new[] { b.Verkaeufer.Name }.Concat(b.Verkaeufer.Anschrift().Skip(1))), Klein, normal: true);
            s.Abstand(6);
            // Remembers the height just below the sender line so the header fields on the right
            // can start level with the recipient address.
            var nachKopf = s.Y;
            foreach (var zeile in b.Kaeufer.Anschrift()) s.Zeile(zeile, 10.5, normal: true);

            var endeLinks = s.Y;
            // Rewinds the cursor to write the header pairs at x 330 alongside the address block
            // already written on the left.
            s.Y = nachKopf;
            var kopfzeilen = new List<(string Name, string Wert)>
            {
                ("Nummer", b.Nummer),
                ("Datum", ERechnungAnzeige.Datum(b.Datum)),
            };
            if (b.Leistungsdatum is not null) kopfzeilen.Add(("Leistungsdatum", ERechnungAnzeige.Datum(b.Leistungsdatum)));
            if (b.LeistungVon is not null || b.LeistungBis is not null)
                kopfzeilen.Add(("Leistungszeitraum", ERechnungAnzeige.Datum(b.LeistungVon) + " bis " + ERechnungAnzeige.Datum(b.LeistungBis)));
            if (b.Faelligkeit is not null) kopfzeilen.Add(("Fällig am", ERechnungAnzeige.Datum(b.Faelligkeit)));
            if (b.Leitweg.Length > 0) kopfzeilen.Add(("Leitweg-ID", b.Leitweg));
            kopfzeilen.AddRange(b.Referenzen.Select(r => (r.Item1, r.Item2)));
            // Pairs whose value is blank or whitespace are skipped; each value lands 105 points
            // right of its label, at x 435.
            foreach (var (name, wert) in kopfzeilen.Where(a => a.Wert.Trim().Length > 0)) s.Paar(name, wert, x: 330);
            // Y falls as content is written, so the smaller value belongs to the longer column and
            // the following content starts below both.
            s.Y = Math.Min(s.Y, endeLinks);

            // Requires a delivery address that yields at least one address line; it is then
            // printed as one comma-joined line.
            if (b.Lieferanschrift is { } lieferung && lieferung.Anschrift().Count > 0)
            {
                s.Abstand(4);
                s.Zeile("Lieferanschrift: " + string.Join(", ", lieferung.Anschrift()), Schrift, normal: true);
            }

            s.Abstand(14);
            s.Zeile($"{b.Belegart} {b.Nummer}".Trim(), 15, normal: false);
            s.Abstand(8);

            // Positionen tabellarisch.
            s.Linie();
            s.Spalten(Spaltenlage, Kopfzeile, fett: true);
            s.Linie();
            foreach (var p in b.Positionen)
            {
                // A position without a name still gets a visible first line, which Position prints
                // in bold.
                var bezeichnung = p.Bezeichnung.Length > 0 ? p.Bezeichnung : "(ohne Bezeichnung)";
                var text = new List<string> { bezeichnung };
                if (p.Artikelnummer.Length > 0) text.Add("Art.-Nr. " + p.Artikelnummer);
                if (p.Beschreibung.Length > 0) text.AddRange(p.Beschreibung.Split('\n'));
                var rabatt = ERechnungAnzeige.Rabatt(p, w);
                // The discount line is added only when the formatter returns a non-null, non-empty
                // string.
                if (rabatt is not null and not { Length: 0 }) text.Add(rabatt);
                foreach (var ab in p.ZuAbschlaege)
                    text.Add((ab.IstZuschlag ? "Zuschlag " : "Abzug ") + ab.Grund + ": " + ERechnungAnzeige.Geld(ab.Betrag, w));
                // The first entry of text becomes the bold title line, and the remaining entries
                // are set smaller beneath it in the description column.
                s.Position(
                    Spaltenlage,
                    p.Nr,
                    text,
                    (ERechnungAnzeige.Menge(p.Menge) + " " + p.Einheit).Trim(),
                    ERechnungAnzeige.Preis(p.Einzelpreis, w),
                    ERechnungAnzeige.Steuer(p.Kategorie, p.Steuersatz),
                    ERechnungAnzeige.Geld(p.Betrag, w));
            }
            s.Linie();

            // Summenblock rechtsbündig.
            s.Abstand(6);
            // The local Zeile skips null amounts, so totals missing from the document produce no
            // row at all.
            Zeile("Summe der Positionen", b.Positionssumme, dick: false);
            foreach (var ab in b.ZuAbschlaege)
                s.Summe((ab.IstZuschlag ? "Zuschlag " : "Abzug ") + ab.Grund, ERechnungAnzeige.Geld(ab.IstZuschlag ? ab.Betrag : -ab.Betrag, w), false);
            Zeile("Netto", b.Netto, dick: false);
            foreach (var st in b.Steuern)
                s.Summe("Umsatzsteuer " + ERechnungAnzeige.Steuer(st.Kategorie, st.Satz) + " auf " + ERechnungAnzeige.Geld(st.Basis, w), ERechnungAnzeige.Geld(st.Betrag, w), false);
            Zeile("Steuer gesamt", b.Steuer, dick: false);
            Zeile("Brutto", b.Brutto, dick: false);
            // Matches only a non-null, non-zero prepayment, shown as a negative amount.
            if (b.Vorauszahlung is { } vorauszahlung and not 0)
                s.Summe("Bereits gezahlt", ERechnungAnzeige.Geld(-vorauszahlung, w), false);
            Zeile("Rundung", b.Rundung, dick: false);
            Zeile("Zu zahlen", b.Zahlbetrag, dick: true);

            // Steuerbefreiungsgründe unter der Tabelle.
            foreach (var st in b.Steuern.Where(x => x.Befreiungsgrund.Length > 0))
                s.Zeile(ERechnungAnzeige.Kategorie(st.Kategorie) + ": " + st.Befreiungsgrund, Klein, normal: true);

            // Zahlung und Hinweise.
            s.Abstand(12);
            // The heading appears only if at least one payment entry, term or payment reference
            // follows.
            if (b.Zahlungen.Count > 0 || b.Zahlungsbedingung.Length > 0 || b.Verwendungszweck.Length > 0) s.Zeile("Zahlung", 10.5, normal: false);
            foreach (var z in b.Zahlungen)
            {
                // Labels start at x 150 and values at x 255; empty fields are left out
                // individually per payment entry.
                if (z.Zahlart.Length > 0) s.Paar("Zahlart", z.Zahlart, 150);
                if (z.Iban.Length > 0) s.Paar("IBAN", z.Iban, 150);
                if (z.Bic.Length > 0) s.Paar("BIC", z.Bic, 150);
                if (z.Kontoinhaber.Length > 0) s.Paar("Kontoinhaber", z.Kontoinhaber, 150);
                if (z.Mandat.Length > 0) s.Paar("Mandatsreferenz", z.Mandat, 150);
                if (z.Glaeubiger.Length > 0) s.Paar("Gläubiger-ID", z.Glaeubiger, 150);
                if (z.BelastetesKonto.Length > 0) s.Paar("Belastetes Konto", z.BelastetesKonto, 150);
            }
            if (b.Verwendungszweck.Length > 0) s.Paar("Verwendungszweck", b.Verwendungszweck, 150);
            // RemoveEmptyEntries drops blank lines of the payment terms before they are written.
            foreach (var t in b.Zahlungsbedingung.Split('\n', StringSplitOptions.RemoveEmptyEntries)) s.Zeile(t, Schrift, normal: true);

            s.Abstand(10);
            var v = b.Verkaeufer;
            var kontakt = new List<string>();
            if (v.UStIdNr.Length > 0) kontakt.Add("USt-IdNr. " + v.UStIdNr);
            if (v.Steuernummer.Length > 0) kontakt.Add("Steuernummer " + v.Steuernummer);
            if (v.Register.Length > 0) kontakt.Add("Register " + v.Register);
            if (v.Ansprechpartner.Length > 0) kontakt.Add("Ansprechpartner " + v.Ansprechpartner);
            if (v.Telefon.Length > 0) kontakt.Add("Tel. " + v.Telefon);
            if (v.Mail.Length > 0) kontakt.Add(v.Mail);
            if (kontakt.Count > 0) s.Zeile(string.Join(" · ", kontakt), Klein, normal: true);
            foreach (var h in b.Hinweise)
                foreach (var zeile in h.Split('\n')) s.Zeile(zeile, Schrift, normal: true);

            s.Abstand(10);
            // Small footnote at size 7 naming the syntax, the XRechnung flag and, if given, the
            // source.
            s.Zeile($"Lesbare Darstellung einer E-Rechnung ({b.Syntax}{(b.IstXRechnung ? ", XRechnung" : string.Empty)}" +
                $"{(string.IsNullOrWhiteSpace(quelle) ? string.Empty : $", Quelle: {quelle}")}). Maßgeblich ist die XML der E-Rechnung.", 7, normal: true);

            return builder.Build();

            // Captures s and w from the enclosing method, so it can only be used after both are
            // set.
            void Zeile(string name, decimal? wert, bool dick = false)
            {
                if (wert is not null) s.Summe(name, ERechnungAnzeige.Geld(wert, w), dick);
            }
        }

        /// <summary>
        /// X positions of the table: number at 50 and description at 74. Quantity ends at 394 and
        /// unit price ends at 464, both 6 before the next entry. Tax starts at 474 and the amount
        /// is right-aligned at 545. The value 340 only limits the description width to 340 - 74 - 8
        /// = 258.
        /// </summary>
        private static readonly double[] Spaltenlage = { 50, 74, 340, 400, 470, 545 };
        private static readonly string[] Kopfzeile = { "Pos", "Bezeichnung", "Menge", "Einzelpreis", "Steuer", "Betrag" };

        /// <summary>Wählt die einzubettende Schrift.</summary>
        private static (UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont Normal, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont Fett, bool Umlaute) Schriften(
            PdfDocumentBuilder builder,
            bool eingebettet)
        {
            if (!eingebettet)
                return (builder.AddStandard14Font(Standard14Font.Helvetica), builder.AddStandard14Font(Standard14Font.HelveticaBold), false);
            // Candidates are tried in order: Arial from the Windows font folder, then Liberation
            // Sans, then DejaVu Sans. The first regular font file that exists and loads wins.
            var system = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            foreach (var (normal, fett) in new[]
            {
                (Path.Combine(system, "arial.ttf"), Path.Combine(system, "arialbd.ttf")),
                ("/usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf", "/usr/share/fonts/truetype/liberation/LiberationSans-Bold.ttf"),
                ("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf")
            })
            {
                if (!File.Exists(normal)) continue;
                try
                {
                    // If the bold file is missing, the regular file is loaded again for the bold
                    // slot.
                    return (builder.AddTrueTypeFont(File.ReadAllBytes(normal)),
                        builder.AddTrueTypeFont(File.ReadAllBytes(File.Exists(fett) ? fett : normal)), true);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException) { }
            }
            // Reached when no candidate could be loaded; the false flag makes Schreiber replace
            // umlauts.
            return (builder.AddStandard14Font(Standard14Font.Helvetica), builder.AddStandard14Font(Standard14Font.HelveticaBold), false);
        }

        /// <summary>
        /// Writes text top-down onto A4 pages, tracking the baseline in Y and adding pages as
        /// content reaches the bottom margin.
        /// </summary>
        private sealed class Schreiber
        {
            private readonly UglyToad.PdfPig.Writer.PdfDocumentBuilder _builder;
            private readonly UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont _normal;
            private readonly UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont _fett;
            private readonly bool _umlaute;
            /// <summary>
            /// Replaced by Platz when a new page starts; all drawing goes to the latest page.
            /// </summary>
            private UglyToad.PdfPig.Writer.PdfPageBuilder _seite;

            public Schreiber(
                UglyToad.PdfPig.Writer.PdfDocumentBuilder builder,
                UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont normal,
                UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont fett,
                bool umlaute)
            {
                _builder = builder;
                _normal = normal;
                _fett = fett;
                _umlaute = umlaute;
                _seite = builder.AddPage(PageSize.A4);
                // PDF coordinates start at the bottom left, so the cursor begins at page height
                // minus the margin and decreases.
                Y = _seite.PageSize.Height - Rand;
            }

            /// <summary>
            /// Baseline of the most recently written line; the caller sets it directly to lay out
            /// the two header columns.
            /// </summary>
            public double Y { get; set; }

            public void Abstand(double d) => Y -= d;

            /// <summary>
            /// Starts a new page when a block of the given height would end below the bottom
            /// margin. For example, Y = 60 and hoehe 13.5 give 46.5 &lt; 50, so Y resets to the top
            /// of a new page.
            /// </summary>
            private void Platz(double hoehe)
            {
                if (Y - hoehe >= Rand) return;
                _seite = _builder.AddPage(PageSize.A4);
                Y = _seite.PageSize.Height - Rand;
            }

            /// <summary>Text, den die gewählte Schrift schreiben kann.</summary>
            private string Text(string t)
            {
                // Typographic quotes, dashes, arrows, ellipsis, tabs and superscripts are mapped
                // to plain characters in every case.
                var text = t.Replace('„', '"').Replace('“', '"').Replace('”', '"')
                    .Replace('–', '-').Replace('—', '-').Replace("→", "->").Replace("…", "...")
                    .Replace('\t', ' ').Replace("²", "2").Replace("³", "3");
                // Without an embedded font, umlauts and ß are spelled out, the euro sign becomes
                // EUR and the middle dot a hyphen.
                if (!_umlaute)
                    text = text.Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                        .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss")
                        .Replace("€", "EUR").Replace("·", "-");
                // Control characters, and characters above 255 other than the euro sign, become
                // '?'.
                return new string(text.Select(c => c < 32 || (c > 255 && c != '€') ? '?' : c).ToArray());
            }

            private double Mass(string text, double groesse, bool fett)
            {
                if (text.Length == 0) return 0;
                // Width is measured from the leftmost glyph edge to the rightmost, with the bold
                // or regular font as requested.
                var zeichen = _seite.MeasureText(text, groesse, new UglyToad.PdfPig.Core.PdfPoint(0, 0), fett ? _fett : _normal);
                return zeichen.Count == 0 ? 0 : zeichen.Max(x => x.BoundingBox.Right) - zeichen.Min(x => x.BoundingBox.Left);
            }

            private IEnumerable<string> Umbruch(string text, double groesse, double platz, bool fett)
            {
                // Umbruch cleans the text itself, so Zeile and Position pass raw strings while
                // Paar and Summe call Text explicitly.
                var rest = Text(text).Trim();
                while (rest.Length > 0)
                {
                    if (Mass(rest, groesse, fett) <= platz) { yield return rest; yield break; }
                    var n = rest.Length;
                    while (n > 1 && Mass(rest[..n], groesse, fett) > platz) n--;
                    // Breaks at the last space at or before index n - 1. For example, if only
                    // "Wartung Hei" (n = 11) of "Wartung Heizung" fits, the space at 7 yields
                    // "Wartung" and leaves "Heizung".
                    var bruch = rest.LastIndexOf(' ', Math.Max(0, n - 1));
                    // With no usable space the word is cut hard after the n characters that fit.
                    if (bruch <= 0) bruch = n;
                    yield return rest[..bruch].TrimEnd();
                    rest = rest[bruch..].TrimStart();
                }
            }

            private void Setze(string text, double groesse, double x, bool fett, bool rechts = false)
            {
                if (text.Length == 0) return;
                // With rechts, x is the right edge and the text is shifted left by its measured
                // width.
                var links = rechts ? x - Mass(text, groesse, fett) : x;
                _seite.AddText(text, groesse, new UglyToad.PdfPig.Core.PdfPoint(links, Y), fett ? _fett : _normal);
            }

            public void Zeile(string text, double groesse, bool normal)
            {
                foreach (var t in Umbruch(text, groesse, Breite, fett: !normal))
                {
                    // Each wrapped line reserves its size plus 4 and advances by its size plus 2;
                    // at 9.5 that means 13.5 reserved and an 11.5 step.
                    Platz(groesse + 4);
                    Y -= groesse + 2;
                    Setze(t, groesse, Rand, fett: !normal);
                }
            }

            public void Paar(string name, string wert, double x)
            {
                Platz(13.5);
                Y -= 11.5;
                Setze(Text(name) + ":", Schrift, x, fett: false);
                // Name and value are not wrapped; a long value can run past the right margin.
                Setze(Text(wert), Schrift, x + 105, fett: true);
            }

            public void Linie()
            {
                Platz(6);
                Y -= 3;
                // Thin rule across the full width, with 3 points of space above and below.
                _seite.DrawLine(new UglyToad.PdfPig.Core.PdfPoint(Rand, Y), new UglyToad.PdfPig.Core.PdfPoint(Rand + Breite, Y), 0.5);
                Y -= 3;
            }

            /// <summary>Schreibt die sechs festen Spalten in eine Zeile.</summary>
            public void Spalten(double[] x, string[] t, bool fett)
            {
                Platz(13.5);
                Y -= 11.5;
                Setze(t[0], Schrift, x[0], fett);
                Setze(t[1], Schrift, x[1], fett);
                // Quantity and unit price headers are right-aligned to match the numbers below
                // them.
                Setze(t[2], Schrift, x[3] - 6, fett, rechts: true);
                Setze(t[3], Schrift, x[4] - 6, fett, rechts: true);
                Setze(t[4], Schrift, x[4] + 4, fett);
                Setze(t[5], Schrift, x[5], fett, rechts: true);
            }

            /// <summary>Eine Position mit mehrzeiligem Text und umbrochenen Zellen.</summary>
            public void Position(double[] x, string nr, List<string> text, string menge, string preis, string steuer, string betrag)
            {
                // Each text entry is wrapped to the description width: the first bold at 9.5, the
                // rest regular at 8.5.
                var zeilen = text
                    .SelectMany((t, i) => Umbruch(t, i == 0 ? Schrift : 8.5, x[2] - x[1] - 8, fett: i == 0).Select(z => (Text: z, Fett: i == 0)))
                    .ToList();
                // An empty list still gets one empty row so the numeric cells have a line to sit
                // on.
                if (zeilen.Count == 0) zeilen.Add((string.Empty, true));
                // Reserves the whole position at once, so a position is moved to a new page as one
                // block rather than being split.
                Platz(zeilen.Count * 11.5 + 4);
                Y -= 11.5;
                Setze(Text(nr), Schrift, x[0], fett: false);
                Setze(Text(menge), Schrift, x[3] - 6, fett: false, rechts: true);
                Setze(Text(preis), Schrift, x[4] - 6, fett: false, rechts: true);
                Setze(Text(steuer), Schrift, x[4] + 4, fett: false);
                Setze(Text(betrag), Schrift, x[5], fett: false, rechts: true);
                var erste = true;
                foreach (var (zeile, fett) in zeilen)
                {
                    // The numeric cells sit on the first line only; later description lines follow
                    // 10.5 points apart.
                    if (!erste) Y -= 10.5;
                    Setze(zeile, fett ? Schrift : 8.5, x[1], fett);
                    erste = false;
                }
                // Small gap that separates this position from the next.
                Y -= 3;
            }

            public void Summe(string name, string wert, bool dick)
            {
                // Labels start at x 170 and amounts end at the right margin; dick switches to 10.5
                // bold for the final amount.
                Platz(14.5);
                Y -= 12.5;
                var groesse = dick ? 10.5 : Schrift;
                Setze(Text(name), groesse, Rand + 120, fett: dick);
                Setze(Text(wert), groesse, Rand + Breite, fett: dick, rechts: true);
            }
        }
    }
}
