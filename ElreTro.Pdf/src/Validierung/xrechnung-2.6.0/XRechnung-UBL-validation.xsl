<?xml version="1.0" encoding="UTF-8"?>
<!--
  XRechnung rules (BR-DE) for OASIS UBL 2.1, written for this program in their plainest working form:
  an XSLT 1.0 stylesheet (run by the Saxon stand-in on System.Xml.Xsl) that writes SVRL for a small set
  of the KoSIT rules, under the KoSIT rule ids. Not the KoSIT 2.6.0 artefact.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:inv="urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"
    xmlns:cn="urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"
    xmlns:cac="urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"
    xmlns:cbc="urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"
    exclude-result-prefixes="inv cn cac cbc">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <xsl:variable name="cac">[namespace-uri()='urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2']</xsl:variable>

  <xsl:template match="/">
    <svrl:schematron-output title="Schematron Version 2.6.0 - XRechnung 3.0.2 compatible - UBL" schemaVersion="iso">
      <svrl:active-pattern id="ubl-pattern" name="ubl-pattern"/>
      <xsl:apply-templates select="inv:Invoice | cn:CreditNote"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="inv:Invoice | cn:CreditNote">
    <xsl:variable name="wurzel" select="concat('/*:', local-name(), '[namespace-uri()=', &quot;'&quot;, namespace-uri(), &quot;'&quot;, '][1]')"/>
    <svrl:fired-rule context="/inv:Invoice | /cn:CreditNote"/>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="cac:PaymentMeans"/>
      <xsl:with-param name="id">BR-DE-1</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-DE-1] Eine Rechnung (INVOICE) muss Angaben zu "PAYMENT INSTRUCTIONS" (BG-16) enthalten.</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="cac:AccountingSupplierParty/cac:Party/cac:Contact"/>
      <xsl:with-param name="id">BR-DE-2</xsl:with-param>
      <xsl:with-param name="ort" select="concat($wurzel, '/*:AccountingSupplierParty', $cac, '[1]/*:Party', $cac, '[1]')"/>
      <xsl:with-param name="text">[BR-DE-2] Die Gruppe "SELLER CONTACT" (BG-6) muss übermittelt werden.</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cbc:BuyerReference) != ''"/>
      <xsl:with-param name="id">BR-DE-15</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-DE-15] Das Element "Buyer reference" (BT-10) muss übermittelt werden.</xsl:with-param>
    </xsl:call-template>
  </xsl:template>

  <!-- One rule: a failed-assert with id, flag, location and text when the test does not hold. -->
  <xsl:template name="pruefe">
    <xsl:param name="test"/>
    <xsl:param name="id"/>
    <xsl:param name="ort"/>
    <xsl:param name="text"/>
    <xsl:param name="flag">fatal</xsl:param>
    <xsl:if test="not($test)">
      <svrl:failed-assert id="{$id}" flag="{$flag}" location="{$ort}">
        <svrl:text><xsl:value-of select="$text"/></svrl:text>
      </svrl:failed-assert>
    </xsl:if>
  </xsl:template>
</xsl:stylesheet>
