using System.Security;

namespace ElreTro.Pdf;

/// <summary>
/// XMP-Metadaten der ZUGFeRD-PDF: PDF/A-3b-Kennung, Titel, Zeitstempel, Hersteller und das
/// Factur-X-Erweiterungsschema (Dokumentart, Anhangname, Version, Profil).
/// </summary>
internal static class ZugferdXmp
{
    /// <summary>Namensraum des Factur-X-Schemas, wie ihn ZUGFeRD 2.x und Factur-X 1.0 verlangen.</summary>
    private const string FacturXNs = "urn:factur-x:pdfa:CrossIndustryDocument:invoice:1p0#";

    /// <summary>Das Profil der eingebetteten XML: der Schreiber erzeugt stets EN 16931 (COMFORT).</summary>
    private const string Profil = "EN 16931";

    /// <summary>Das XMP-Paket für den Metadatenstrom des Katalogs.</summary>
    public static string Erzeuge(PdfPigZugferdWriter.Metadaten meta)
    {
        var titel = SecurityElement.Escape(meta.Titel);
        var datum = meta.XmpDatum;
        return $"""
            <?xpacket begin="﻿" id="W5M0MpCehiHzreSzNTczkc9d"?>
            <x:xmpmeta xmlns:x="adobe:ns:meta/">
             <rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
              <rdf:Description rdf:about="" xmlns:pdfaid="http://www.aiim.org/pdfa/ns/id/">
               <pdfaid:part>3</pdfaid:part>
               <pdfaid:conformance>B</pdfaid:conformance>
              </rdf:Description>
              <rdf:Description rdf:about="" xmlns:dc="http://purl.org/dc/elements/1.1/">
               <dc:title><rdf:Alt><rdf:li xml:lang="x-default">{titel}</rdf:li></rdf:Alt></dc:title>
              </rdf:Description>
              <rdf:Description rdf:about="" xmlns:xmp="http://ns.adobe.com/xap/1.0/">
               <xmp:CreateDate>{datum}</xmp:CreateDate>
               <xmp:ModifyDate>{datum}</xmp:ModifyDate>
               <xmp:MetadataDate>{datum}</xmp:MetadataDate>
               <xmp:CreatorTool>{PdfPigZugferdWriter.Hersteller}</xmp:CreatorTool>
              </rdf:Description>
              <rdf:Description rdf:about="" xmlns:pdf="http://ns.adobe.com/pdf/1.3/">
               <pdf:Producer>{PdfPigZugferdWriter.Hersteller}</pdf:Producer>
              </rdf:Description>
              <rdf:Description rdf:about="" xmlns:fx="{FacturXNs}">
               <fx:DocumentType>INVOICE</fx:DocumentType>
               <fx:DocumentFileName>{PdfPigZugferdWriter.AnhangName}</fx:DocumentFileName>
               <fx:Version>1.0</fx:Version>
               <fx:ConformanceLevel>{Profil}</fx:ConformanceLevel>
              </rdf:Description>
              <rdf:Description rdf:about="" xmlns:pdfaExtension="http://www.aiim.org/pdfa/ns/extension/"
                xmlns:pdfaSchema="http://www.aiim.org/pdfa/ns/schema#" xmlns:pdfaProperty="http://www.aiim.org/pdfa/ns/property#">
               <pdfaExtension:schemas>
                <rdf:Bag>
                 <rdf:li rdf:parseType="Resource">
                  <pdfaSchema:schema>Factur-X PDFA Extension Schema</pdfaSchema:schema>
                  <pdfaSchema:namespaceURI>{FacturXNs}</pdfaSchema:namespaceURI>
                  <pdfaSchema:prefix>fx</pdfaSchema:prefix>
                  <pdfaSchema:property>
                   <rdf:Seq>
                    {Eigenschaft("DocumentFileName", "The name of the embedded XML document")}
                    {Eigenschaft("DocumentType", "The type of the hybrid document in capital letters, e.g. INVOICE or ORDER")}
                    {Eigenschaft("Version", "The actual version of the standard applying to the embedded XML document")}
                    {Eigenschaft("ConformanceLevel", "The conformance level of the embedded XML document")}
                   </rdf:Seq>
                  </pdfaSchema:property>
                 </rdf:li>
                </rdf:Bag>
               </pdfaExtension:schemas>
              </rdf:Description>
             </rdf:RDF>
            </x:xmpmeta>
            <?xpacket end="w"?>
            """;
    }

    /// <summary>Eine Eigenschaft des Factur-X-Schemas in der Beschreibung des Erweiterungsschemas.</summary>
    private static string Eigenschaft(string name, string beschreibung) =>
        "<rdf:li rdf:parseType=\"Resource\"><pdfaProperty:name>" + name + "</pdfaProperty:name>"
        + "<pdfaProperty:valueType>Text</pdfaProperty:valueType><pdfaProperty:category>external</pdfaProperty:category>"
        + "<pdfaProperty:description>" + beschreibung + "</pdfaProperty:description></rdf:li>";
}
