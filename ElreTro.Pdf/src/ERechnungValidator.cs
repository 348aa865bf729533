/*
 * Validates e-invoice XML bytes by parsing them, classifying the root as CII or UBL and reading
 * the BT-24 identifier. It then runs the matching embedded XSD set and one or two compiled
 * Schematron XSLT rule sets through Saxon, collecting every finding into a ValidatorBericht.
 * Schemas and rule sets load lazily, once per process, and are shared across threads; Vorbereiten
 * forces that loading early. Results are cached in a small least-recently-used store keyed by
 * expected format plus SHA-256 of the content, guarded by one lock. Reports with a finding from
 * source "Validator" are not cached, so such a failure is retried on the next call.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using Saxon.Api;
using ElreTro.Core;

namespace ElreTro.Pdf;

/// <summary>
/// Prüft E-Rechnungen (CII und UBL) ohne Netzwerk gegen ihre mitgelieferten Regelwerke:
///
/// - das XSD-Schema der jeweiligen Syntax,
/// - die EN-16931-Schematron-Regeln (CEN 1.3.16),
/// - bei XRechnung zusätzlich die XRechnung-Regeln (KoSIT 2.6.0).
///
/// Regeln, die KoSIT anders einstuft als CEN, werden bei XRechnung umgestuft.
/// </summary>
public static class ERechnungValidator
{
    /// <summary>Prüfstand der mitgelieferten CEN-Regeln.</summary>
    public const string CenVersion = "1.3.16";

    /// <summary>Prüfstand der mitgelieferten XRechnung-Regeln (KoSIT 2.6.0).</summary>
    public const string XRechnungRegelnVersion = "2.6.0";

    /// <summary>Version des XRechnung-Standards.</summary>
    public const string XRechnungVersion = "3.0.2";

    /// <summary>Kennung (BT-24), an der eine XRechnung erkannt wird.</summary>
    public const string XRechnungKennung = "urn:xeinkauf.de:kosit:xrechnung";

    /// <summary>Höchstzahl gemerkter Prüfergebnisse.</summary>
    public const int MerkKapazitaet = 32;

    /// <summary>
    /// SVRL namespace that Befunde uses to pick out failed-assert and successful-report elements.
    /// </summary>
    private static readonly XNamespace Svrl = "http://purl.oclc.org/dsdl/svrl";
    /// <summary>
    /// Prefix of embedded resource names once backslashes are turned into slashes; Ressource
    /// prepends it, and Schema strips it before calling Ressource.
    /// </summary>
    private const string Ressourcen = "Validierung/";
    private const string CiiNs = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
    private const string RamNs = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
    private const string CbcNs = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    /// <summary>
    /// One Saxon processor shared by every XSLT compiler and document builder in this class.
    /// </summary>
    private static readonly Processor Saxon = new();

    /// <summary>
    /// Each rule set compiles on its first Value access; the mode chosen in Regeln makes concurrent
    /// first callers wait for a single compilation, and a thrown exception is cached and rethrown
    /// on later accesses.
    /// </summary>
    private static readonly Lazy<XsltExecutable> CenCii = Regeln("en16931-1.3.16/EN16931-CII-validation.xslt");
    private static readonly Lazy<XsltExecutable> CenUbl = Regeln("en16931-1.3.16/EN16931-UBL-validation.xslt");
    private static readonly Lazy<XsltExecutable> XrCii = Regeln("xrechnung-2.6.0/XRechnung-CII-validation.xsl");
    private static readonly Lazy<XsltExecutable> XrUbl = Regeln("xrechnung-2.6.0/XRechnung-UBL-validation.xsl");
    /// <summary>
    /// Built from every .xsd under the given resource folder; CII and UBL each get their own set,
    /// chosen by the root element in PruefeNeu.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> CiiSchema = new(() => Schema("xsd/cii-d16b/"), LazyThreadSafetyMode.ExecutionAndPublication);
    private static readonly Lazy<XmlSchemaSet> UblSchema = new(() => Schema("xsd/ubl-2.1/"), LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>
    /// Guards MerkIndex and MerkReihenfolge together, so every index entry always points at a node
    /// that is still in the list.
    /// </summary>
    private static readonly object MerkSperre = new();
    /// <summary>
    /// Maps a cache key to its list node, so lookup and removal need no list scan.
    /// </summary>
    private static readonly Dictionary<string, LinkedListNode<(string Schluessel, ValidatorBericht Bericht)>> MerkIndex = new(StringComparer.Ordinal);
    /// <summary>
    /// Most recently used entries sit at the front; Merke evicts from the end.
    /// </summary>
    private static readonly LinkedList<(string Schluessel, ValidatorBericht Bericht)> MerkReihenfolge = new();

    /// <summary>Das verwendete Regelwerk, z. B. „EN 16931 (CEN 1.3.16), XRechnung 3.0.2 (KoSIT 2.6.0)“.</summary>
    public static string RegelwerkText(IEnumerable<ZugferdFormat> formate, bool kurz = false)
    {
        const string cen = "EN 16931 (CEN 1.3.16)";
        // Any XRechnung format in the list adds the KoSIT part; with kurz the result is "EN 16931
        // (CEN 1.3.16) · XRechnung 3.0.2 (KoSIT)".
        if (!formate.Any(f => f is ZugferdFormat.XRechnungCii or ZugferdFormat.XRechnungUbl))
        {
            return cen;
        }

        return kurz ? $"{cen} · XRechnung {XRechnungVersion} (KoSIT)" : $"{cen}, XRechnung {XRechnungVersion} (KoSIT {XRechnungRegelnVersion})";
    }

    /// <summary>
    /// Lädt und kompiliert die Regelwerke einschließlich der XSDs.
    /// </summary>
    public static void Vorbereiten()
    {
        // Reading Value is enough to trigger loading; a missing resource or a compile error
        // surfaces here instead of during the first check.
        _ = CenCii.Value;
        _ = CenUbl.Value;
        _ = XrCii.Value;
        _ = XrUbl.Value;
        _ = CiiSchema.Value;
        _ = UblSchema.Value;
    }

    /// <summary>
    /// Bereitet die Regelwerke im Hintergrund vor; Fehler werden protokolliert.
    /// </summary>
    public static void VorbereitenImHintergrund()
        => Task.Run(() =>
        {
            // The task is not awaited, and only the listed exception types are logged; any other
            // exception stays inside the faulted task.
            try { Vorbereiten(); }
            catch (Exception ex) when (ex is InvalidOperationException or IOException
                or XmlException or XmlSchemaException or SaxonApiException)
            {
                Protokoll.Warnung($"Prüfregeln der E-Rechnung nicht vorbereitet: {ex.Message}");
            }
        });

    /// <summary>
    /// Prüft das XML einer einzelnen Datei.
    /// </summary>
    public static ValidatorBericht PruefeDatei(string pfad, ZugferdFormat? erwartet = null)
        => Pruefe(File.ReadAllBytes(pfad), erwartet);

    /// <summary>Schlüssel des Prüfmerkers: erwartetes Format und SHA-256 des XML ohne BOM.</summary>
    private static string Merkschluessel(byte[] xml, ZugferdFormat? erwartet)
    {
        ReadOnlySpan<byte> d = xml;
        // Stripping a UTF-8 BOM lets the same content with and without a BOM share one cache key.
        if (d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF)
        {
            d = d[3..];
        }

        // Example: erwartet null gives "-:" followed by 64 hex digits. The expected format is part
        // of the key because it decides whether the BT-24 finding is added.
        return (erwartet?.ToString() ?? "-") + ":" + Convert.ToHexString(SHA256.HashData(d));
    }

    private static ValidatorBericht? ErgebnisAusMerker(string schluessel)
    {
        lock (MerkSperre)
        {
            // A miss returns null, so Pruefe validates afresh.
            if (!MerkIndex.TryGetValue(schluessel, out var eintrag))
            {
                return null;
            }

            // Moving the hit to the front marks it as recently used, which is why even a read
            // takes the lock.
            MerkReihenfolge.Remove(eintrag);
            MerkReihenfolge.AddFirst(eintrag);
            return eintrag.Value.Bericht;
        }
    }

    private static void Merke(string schluessel, ValidatorBericht bericht)
    {
        lock (MerkSperre)
        {
            // When the key is already present, the old node is removed first so that no stale node
            // stays in the list.
            if (MerkIndex.TryGetValue(schluessel, out var eintrag))
            {
                MerkReihenfolge.Remove(eintrag);
                MerkIndex.Remove(schluessel);
            }

            MerkIndex[schluessel] = MerkReihenfolge.AddFirst((schluessel, bericht));
            // With a capacity of 32, adding a 33rd distinct key removes exactly the tail entry
            // from both the list and the index.
            while (MerkIndex.Count > MerkKapazitaet && MerkReihenfolge.Last is { } aeltester)
            {
                MerkReihenfolge.RemoveLast();
                MerkIndex.Remove(aeltester.Value.Schluessel);
            }
        }
    }

    /// <summary>
    /// Leert den Prüfmerker.
    /// </summary>
    public static void VergissErgebnisse()
    {
        lock (MerkSperre)
        {
            MerkIndex.Clear();
            MerkReihenfolge.Clear();
        }
    }

    /// <summary>
    /// Prüft XML-Inhalt; bereits geprüfte Inhalte liefert der Prüfmerker.
    /// </summary>
    public static ValidatorBericht Pruefe(byte[] xml, ZugferdFormat? erwartet = null)
    {
        ArgumentNullException.ThrowIfNull(xml);
        var schluessel = Merkschluessel(xml, erwartet);
        // A hit returns the same ValidatorBericht instance that was stored, so all callers share
        // it.
        if (ErgebnisAusMerker(schluessel) is { } amMerker)
        {
            return amMerker;
        }

        // Two concurrent calls with the same new content both miss and both validate; the later
        // Merke replaces the earlier entry.
        var bericht = PruefeNeu(xml, erwartet);
        // Werkzeugfehler (Quelle „Validator“) werden nicht gemerkt.
        if (bericht.Befunde.All(b => b.Quelle != "Validator"))
        {
            Merke(schluessel, bericht);
        }

        return bericht;
    }

    private static ValidatorBericht PruefeNeu(byte[] xml, ZugferdFormat? erwartet)
    {
        // Counts only fresh validations, not cache hits.
        Messzaehler.RegelnGeprueft();
        var zaehlerStart = Stopwatch.StartNew();
        var befunde = new List<ValidatorBefund>();
        XDocument dokument;
        try
        {
            using var stream = new MemoryStream(xml);
            // SetLineInfo: Zeilennummern für die Befunde.
            dokument = XDocument.Load(stream, LoadOptions.SetLineInfo);
        }
        catch (XmlException ex)
        {
            // Malformed XML yields a single fatal finding and stops before schema and rule checks;
            // its source is "XML", so such reports are cached.
            befunde.Add(new("XML", BefundSchwere.Fatal, $"Kein wohlgeformtes XML: {ex.Message}", $"Zeile {ex.LineNumber}", "XML"));
            return new ValidatorBericht(befunde, zaehlerStart.Elapsed);
        }

        var wurzel = dokument.Root!;
        // CII needs this exact namespace, whereas UBL accepts Invoice or CreditNote under any
        // namespace beginning with the OASIS UBL prefix.
        var cii = wurzel.Name == XName.Get("CrossIndustryInvoice", CiiNs);
        var ubl = wurzel.Name.LocalName is "Invoice" or "CreditNote"
            && wurzel.Name.NamespaceName.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:", StringComparison.Ordinal);

        // Any other root ends the check with one fatal finding.
        if (!cii && !ubl)
        {
            befunde.Add(new("XML", BefundSchwere.Fatal,
                $"Keine E-Rechnung (CII oder UBL): Wurzelelement {wurzel.Name.LocalName}.", "/", "XML"));
            return new ValidatorBericht(befunde, zaehlerStart.Elapsed);
        }

        // Kennung (BT-24): bei CII aus dem Dokumentkontext, bei UBL die CustomizationID.
        var bt24 = cii
            ? wurzel.Descendants(
                    XName.Get("GuidelineSpecifiedDocumentContextParameter", RamNs))
                .Elements(XName.Get("ID", RamNs)).FirstOrDefault()?.Value
            : wurzel.Element(XName.Get("CustomizationID", CbcNs))?.Value;
        // A missing identifier becomes an empty string, so xrechnung is false. Contains matches a
        // substring, so an identifier with extra text around the XRechnung identifier still
        // counts.
        var kennung = bt24 ?? string.Empty;
        var xrechnung = kennung.Contains(XRechnungKennung, StringComparison.Ordinal);

        // XRechnung erwartet, die Datei trägt aber keine XRechnung-Kennung; die übrigen Prüfungen laufen weiter.
        if (erwartet is ZugferdFormat.XRechnungCii or ZugferdFormat.XRechnungUbl)
        {
            // Only an expected XRechnung format can produce this finding; without erwartet, a
            // non-XRechnung file simply runs the CEN rules alone.
            if (!xrechnung)
            {
                befunde.Add(new("BT-24", BefundSchwere.Fatal,
                    $"XRechnung erwartet, die Kennung (BT-24) ist aber „{kennung}“.",
                    "/", "XRechnung"));
            }
        }

        // The schema check reads the raw bytes with its own reader and adds its findings before
        // the Schematron ones. Load errors from the lazy schema are outside the try and propagate
        // to the caller.
        PruefeSchema(xml, cii ? CiiSchema.Value : UblSchema.Value, befunde);
        try
        {
            // Both Schematron runs share this one Saxon document.
            var doc = SaxonDokument(xml);
            befunde.AddRange(Schematron(cii ? CenCii.Value : CenUbl.Value, doc, "EN 16931", xrechnung));
            if (xrechnung)
            {
                // The XRechnung rules follow the identifier found in the file, not erwartet: if an
                // XRechnung was expected but the identifier is missing, only the CEN rules run.
                befunde.AddRange(Schematron(cii ? XrCii.Value : XrUbl.Value, doc, "XRechnung", xrechnung));
            }
        }
        catch (SaxonApiException ex)
        {
            // Source "Validator" keeps this report out of the cache.
            befunde.Add(new("Prüfregeln", BefundSchwere.Fatal,
                $"Prüfregeln nicht ausführbar: {ex.Message}", "/", "Validator"));
        }

        return new ValidatorBericht(befunde, zaehlerStart.Elapsed);
    }

    private static void PruefeSchema(byte[] xml, XmlSchemaSet schema, List<ValidatorBefund> befunde)
    {
        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = schema,
            // Nichts extern auflösen.
            XmlResolver = null,
        };
        // Only errors become findings, always fatal; validation warnings are dropped. Because a
        // handler is attached, schema errors are reported here instead of being thrown, so reading
        // continues and collects all of them.
        settings.ValidationEventHandler += (_, e) =>
        {
            if (e.Severity == XmlSeverityType.Error)
            {
                // The location is empty when the event carries no exception.
                befunde.Add(new("XSD", BefundSchwere.Fatal, e.Message,
                    e.Exception is null ? string.Empty : $"Zeile {e.Exception.LineNumber}", "Schema"));
            }
        };

        using var stream = new MemoryStream(xml);
        using var reader = XmlReader.Create(stream, settings);
        // Reading to the end is what drives validation; no content is kept.
        while (reader.Read()) { }
    }

    /// <summary>
    /// Dokument für die Schematron-Prüfung, mit einer Basis-URI außerhalb des Dateisystems.
    /// </summary>
    private static XdmNode SaxonDokument(byte[] xml)
    {
        var builder = Saxon.NewDocumentBuilder();
        builder.BaseUri = new Uri("urn:brarito-zugferd:e-rechnung");
        using var stream = new MemoryStream(xml);
        return builder.Build(stream);
    }

    private static IEnumerable<ValidatorBefund> Schematron(
        XsltExecutable regeln, XdmNode dokument, string quelle, bool xrechnung)
    {
        // A fresh transformer for each run, while the compiled executable is shared between calls.
        var transformer = regeln.Load30();
        // Sets the invoice as the global context item, so global variables in the rule sheet that
        // read the context item see it.
        transformer.GlobalContextItem = dokument;
        var ablage = new XdmDestination();
        transformer.ApplyTemplates(dokument, ablage);

        // The SVRL result is serialized and parsed again into LINQ to XML; the lazy Befunde
        // sequence is enumerated at once by AddRange in the caller.
        return Befunde(XDocument.Parse(ablage.XdmNode.OuterXml), quelle, xrechnung);
    }

    private static IEnumerable<ValidatorBefund> Befunde(XDocument svrl, string quelle, bool xrechnung)
    {
        // Successful reports count as findings too, in document order.
        foreach (var befund in svrl.Descendants()
                     .Where(e => e.Name == Svrl + "failed-assert" || e.Name == Svrl + "successful-report"))
        {
            // A missing id becomes empty and so never matches a KoSIT reclassification.
            var regel = (string?)befund.Attribute("id") ?? string.Empty;
            // The rule sheet's flag gives the default severity, which is replaced only for
            // XRechnung rules listed in KositStufen.
            var schwere = Schwere((string?)befund.Attribute("flag"));
            // Bei XRechnung gilt die Einstufung von KoSIT.
            if (xrechnung && KositStufen.TryGetValue(regel, out var korrigiert))
            {
                schwere = korrigiert;
            }

            // Namespace noise is stripped from the location: "/Q{urn:x}Invoice[1]" becomes
            // "/Invoice[1]", and "*:Invoice[namespace-uri()='urn:x'][1]" becomes "Invoice[1]".
            yield return new ValidatorBefund(
                regel,
                schwere,
                Text(befund.Element(Svrl + "text")?.Value, regel),
                QName.Replace((string?)befund.Attribute("location") ?? string.Empty, string.Empty),
                quelle);
        }
    }

    /// <summary>Entfernt Namensraumangaben aus den Ortsangaben der Befunde.</summary>
    private static readonly Regex QName = new(@"Q\{[^}]*\}|\*:|\[namespace-uri\(\)='[^']*'\]", RegexOptions.CultureInvariant);
    /// <summary>
    /// Used by Text to collapse line breaks and indentation runs into single spaces.
    /// </summary>
    private static readonly Regex Leerraum = new(@"\s+", RegexOptions.CultureInvariant);

    /// <summary>Schweregrade, die KoSIT bei XRechnung abweichend einstuft.</summary>
    public static readonly IReadOnlyDictionary<string, BefundSchwere> KositStufen =
        new Dictionary<string, BefundSchwere>
        {
            ["BR-CL-21"] = BefundSchwere.Warnung,
            ["BR-CL-23"] = BefundSchwere.Warnung,
            ["CII-SR-452"] = BefundSchwere.Fatal,
            ["CII-SR-453"] = BefundSchwere.Fatal,
            ["CII-SR-454"] = BefundSchwere.Fatal,
            ["CII-SR-465"] = BefundSchwere.Fatal,
            ["CII-SR-466"] = BefundSchwere.Fatal,
            ["CII-SR-475"] = BefundSchwere.Warnung,
            ["CII-SR-476"] = BefundSchwere.Warnung,
            ["UBL-CR-646"] = BefundSchwere.Fatal,
        };

    /// <summary>
    /// Case and surrounding spaces are ignored: " Warning " gives Warnung, while a missing flag,
    /// "fatal" or any unknown value gives Fatal.
    /// </summary>
    private static BefundSchwere Schwere(string? flag)
        => flag?.Trim().ToLowerInvariant() is "warning" or "information" or "info"
            ? BefundSchwere.Warnung
            : BefundSchwere.Fatal;

    private static string Text(string? text, string regel)
    {
        // Example: rule "BR-01" with text "[BR-01]-An invoice\n   shall" gives "An invoice shall".
        var bereinigt = Leerraum.Replace(text ?? string.Empty, " ").Trim();
        var kennung = "[" + regel + "]";
        // An empty rule id is skipped, since the prefix "[]" would never be a meaningful match.
        if (regel.Length > 0 && bereinigt.StartsWith(kennung, StringComparison.Ordinal))
        {
            bereinigt = bereinigt[kennung.Length..].TrimStart(' ', '-').Trim();
        }

        return bereinigt;
    }

    /// <summary>Kompiliert ein mitgeliefertes Regelwerk beim ersten Zugriff.</summary>
    private static Lazy<XsltExecutable> Regeln(string name)
        => new(() =>
        {
            // The resource stream is disposed once compilation ends; a missing resource throws
            // InvalidOperationException from Ressource.
            using var stream = Ressource(name);
            // Each rule set gets its own base URI built from its resource name rather than a file
            // path.
            return Saxon.NewXsltCompiler().Compile(stream, new Uri("urn:brarito-zugferd:" + name));
        }, LazyThreadSafetyMode.ExecutionAndPublication);

    private static XmlSchemaSet Schema(string ordner)
    {
        // With no resolver, imports and includes between the XSDs are not fetched, so every .xsd
        // in the folder is added explicitly, in ordinal name order for a fixed sequence.
        var set = new XmlSchemaSet { XmlResolver = null };
        foreach (var name in RessourcenNamen()
                     .Where(n => n.StartsWith(Ressourcen + ordner, StringComparison.Ordinal) && n.EndsWith(".xsd", StringComparison.Ordinal))
                     .OrderBy(n => n, StringComparer.Ordinal))
        {
            using var stream = Ressource(name[Ressourcen.Length..]);
            // A DOCTYPE in a schema file is ignored instead of raising an error.
            using var reader = XmlReader.Create(stream, new XmlReaderSettings { XmlResolver = null, DtdProcessing = DtdProcessing.Ignore });
            // A null target namespace makes the set take the namespace from each schema itself.
            set.Add(null, reader);
        }
        // Compile errors surface as XmlSchemaException, which the background preparation logs.
        set.Compile();
        return set;
    }

    /// <summary>
    /// Normalizes backslashes so the prefix and suffix filters in Schema match regardless of how
    /// resource names are separated.
    /// </summary>
    private static IEnumerable<string> RessourcenNamen()
        => typeof(ERechnungValidator).Assembly.GetManifestResourceNames().Select(n => n.Replace('\\', '/'));

    private static Stream Ressource(string name)
    {
        var assembly = typeof(ERechnungValidator).Assembly;
        // Scans all manifest names on each lookup and takes the first exact match after
        // normalization.
        var manifest = assembly.GetManifestResourceNames().FirstOrDefault(n => n.Replace('\\', '/') == Ressourcen + name);
        // A missing name and a null stream both end in the same InvalidOperationException.
        return (manifest is null ? null : assembly.GetManifestResourceStream(manifest))
            ?? throw new InvalidOperationException("Prüfregeln fehlen im Programm: " + name);
    }
}
