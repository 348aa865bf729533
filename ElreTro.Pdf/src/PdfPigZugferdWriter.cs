using System.Globalization;
using ElreTro.Core;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Writer;

namespace ElreTro.Pdf;

/// <summary>
/// Erzeugung der PDF/A-3b-ZUGFeRD-Datei: PdfPig öffnet das Quell-PDF, alle Seiten
/// werden in einen PdfDocumentBuilder (ArchiveStandard = A3B) übernommen, danach wird
/// die Factur-X-Datei im Nachpass angehängt.
/// Die XML wird nie inhaltlich verändert (Byte-Identität bleibt erhalten).
/// </summary>
public sealed class PdfPigZugferdWriter : IZugferdPdfWriter {
   public const string AnhangName = "factur-x.xml";

   /// <summary>Producer/Hersteller-Feld.</summary>
   internal const string Hersteller = "E-Rechnungsfux";

   /// <summary>Erzeugungszeit - injizierbar für deterministische Tests.</summary>
   private readonly Func<DateTimeOffset> _uhr;

   public PdfPigZugferdWriter() : this(() => DateTimeOffset.Now) { }
   internal PdfPigZugferdWriter(Func<DateTimeOffset> uhr) => _uhr = uhr;

   public string ErzeugeZugferdPdf(string quellPdf, string zugferdXml, string zielPdf) {
      if (!File.Exists(quellPdf)) throw new FileNotFoundException("Quell-PDF nicht gefunden.", quellPdf);
      if (!File.Exists(zugferdXml)) throw new FileNotFoundException("ZUGFeRD-XML nicht gefunden.", zugferdXml);
      // GetDirectoryName returns null for a root path, and "." is used then.
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zielPdf)) ?? ".");

      // Eine gesperrte Ziel-PDF (z. B. im Viewer geöffnet) wird über SchreibbaresZiel.Finde
      // durch einen Ersatzpfad ersetzt; hier dazu die nutzersichtbare Meldung.
      string gewuenscht = zielPdf;
      zielPdf = SchreibbaresZiel.Finde(zielPdf);
      // The comparison ignores case, so a returned path that differs only in letter case does not
      // count as a fallback and no notice is printed.
      bool ausgewichen = !string.Equals(zielPdf, gewuenscht, StringComparison.OrdinalIgnoreCase);

      // The title comes from the path actually written, so after a fallback it is the name of the
      // substitute file.
      var meta = new Metadaten(Path.GetFileNameWithoutExtension(zielPdf), _uhr());
      byte[] ergebnis = ErzeugeBytes(File.ReadAllBytes(quellPdf), File.ReadAllBytes(zugferdXml), meta);
      DateiSicher.SchreibeBytes(zielPdf, ergebnis);
      if (ausgewichen) Console.WriteLine($"   Hinweis: Ziel-PDF war gesperrt (z. B. in einem Viewer geöffnet) - geschrieben stattdessen: {zielPdf}");
      return zielPdf;
   }

   /// <summary>Reine Erzeugung im Speicher (testbar ohne Dateisystem).</summary>
   internal static byte[] ErzeugeBytes(byte[] quelle, byte[] xml, Metadaten meta) {
      byte[] basis;
      try {
         Messzaehler.PdfGeoeffnet();
         using var pdf = PdfDocument.Open(quelle);
         if (pdf.IsEncrypted) throw new InvalidOperationException("Eingangs-PDF ist verschlüsselt - PDF/A verbietet Verschlüsselung.");
         using var builder = new PdfDocumentBuilder { ArchiveStandard = PdfAStandard.A3B };
         builder.DocumentInformation.Title = meta.Titel;
         builder.DocumentInformation.Subject = meta.Titel;
         builder.DocumentInformation.Producer = Hersteller;
         builder.DocumentInformation.CreationDate = meta.PdfDatum;
         builder.DocumentInformation.ModifiedDate = meta.PdfDatum;
         // PdfPig numbers pages from 1, so the loop runs up to NumberOfPages inclusive.
         for (int seite = 1; seite <= pdf.NumberOfPages; seite++) builder.AddPage(pdf, seite);
         basis = builder.Build();
      } catch (Exception ex) when (ex is not InvalidOperationException and not IOException) {
         // Only unexpected PdfPig failures are wrapped here. The encryption error from above and
         // IOException pass through the filter unchanged, so callers still see their original
         // type.
         throw new InvalidOperationException("PDF/A-3 nicht erzeugbar (PdfPig): " + ex.Message, ex);
      }
      // The XML is attached to the finished PDF/A bytes only after Build, outside the try, so
      // errors from the attachment step are never wrapped.
      return ZugferdNachtrag.Haenge(basis, xml, meta);
   }

   /// <summary>Erzeugungszeit, in die benötigten Datumsformate zerlegt.</summary>
   internal sealed record Metadaten(string Titel, DateTimeOffset Zeit) {
      /// `D:YYYYMMDDHHmmSS+HH'mm'` - die PDF-Zeitfeld-Syntax mit Apostroph im Offset.
      public string PdfDatum {
         get {
            // The value is rebuilt from whole seconds with the original offset, so sub-second
            // ticks never reach the PDF date.
            var lokal = new DateTimeOffset(Zeit.Year, Zeit.Month, Zeit.Day, Zeit.Hour, Zeit.Minute, Zeit.Second, Zeit.Offset);
            // The sign is taken before Duration(). Duration() makes the offset positive so Hours
            // and Minutes print without a minus. For example, an offset of -05:30 gives "-05'30'"
            // and +01:00 gives "+01'00'".
            TimeSpan off = lokal.Offset; string sign = off < TimeSpan.Zero ? "-" : "+"; off = off.Duration();
            return "D:" + lokal.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)
                      + sign + off.Hours.ToString("00", CultureInfo.InvariantCulture)
                      + "'" + off.Minutes.ToString("00", CultureInfo.InvariantCulture) + "'";
         }
      }
      /// XMP verlangt ':' im Offset (W3C-Datumsprofil).
      public string XmpDatum => Zeit.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
   }
}
