<?xml version="1.0" encoding="UTF-8"?>
<!--
  EN 16931 business rules for OASIS UBL 2.1 (Invoice and CreditNote), written for this program in their
  plainest working form: an XSLT 1.0 stylesheet (run by the Saxon stand-in on System.Xml.Xsl) that writes
  SVRL for a small set of the CEN rules, under the CEN rule ids. Not the CEN 1.3.16 artefact.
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
    <svrl:schematron-output title="EN16931 model bound to UBL" schemaVersion="iso">
      <svrl:active-pattern id="EN16931-UBL-Model" name="EN16931-UBL-Model"/>
      <xsl:apply-templates select="inv:Invoice | cn:CreditNote"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="inv:Invoice | cn:CreditNote">
    <xsl:variable name="wurzel" select="concat('/*:', local-name(), '[namespace-uri()=', &quot;'&quot;, namespace-uri(), &quot;'&quot;, '][1]')"/>
    <xsl:variable name="waehrung" select="normalize-space(cbc:DocumentCurrencyCode)"/>
    <xsl:variable name="summen" select="cac:LegalMonetaryTotal"/>
    <svrl:fired-rule context="/inv:Invoice | /cn:CreditNote"/>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cbc:CustomizationID) != ''"/>
      <xsl:with-param name="id">BR-01</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-01]-An Invoice shall have a Specification identifier (BT-24).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cbc:ID) != ''"/>
      <xsl:with-param name="id">BR-02</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-02]-An Invoice shall have an Invoice number (BT-1).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cbc:IssueDate) != ''"/>
      <xsl:with-param name="id">BR-03</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-03]-An Invoice shall have an Invoice issue date (BT-2).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cbc:InvoiceTypeCode | cbc:CreditNoteTypeCode) != ''"/>
      <xsl:with-param name="id">BR-04</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-04]-An Invoice shall have an Invoice type code (BT-3).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="$waehrung != ''"/>
      <xsl:with-param name="id">BR-05</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-05]-An Invoice shall have an Invoice currency code (BT-5).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cac:AccountingSupplierParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName) != ''"/>
      <xsl:with-param name="id">BR-06</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-06]-An Invoice shall contain the Seller name (BT-27).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(cac:AccountingCustomerParty/cac:Party/cac:PartyLegalEntity/cbc:RegistrationName) != ''"/>
      <xsl:with-param name="id">BR-07</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-07]-An Invoice shall contain the Buyer name (BT-44).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="count(cac:InvoiceLine | cac:CreditNoteLine) &gt; 0"/>
      <xsl:with-param name="id">BR-16</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-16]-An Invoice shall have at least one Invoice line (BG-25).</xsl:with-param>
    </xsl:call-template>
    <xsl:if test="$summen">
      <xsl:variable name="ort" select="concat($wurzel, '/*:LegalMonetaryTotal', $cac, '[1]')"/>
      <!-- Amounts are compared in whole cents, so binary fractions of the doubles do not count. -->
      <xsl:variable name="steuer" select="sum(cac:TaxTotal/cbc:TaxAmount[@currencyID = $waehrung])"/>
      <xsl:call-template name="pruefe">
        <xsl:with-param name="test" select="round(100 * number($summen/cbc:TaxInclusiveAmount)) = round(100 * (number($summen/cbc:TaxExclusiveAmount) + $steuer))"/>
        <xsl:with-param name="id">BR-CO-15</xsl:with-param>
        <xsl:with-param name="ort" select="$ort"/>
        <xsl:with-param name="text">[BR-CO-15]-Invoice total amount with VAT (BT-112) = Invoice total amount without VAT (BT-109) + Invoice total VAT amount (BT-110).</xsl:with-param>
      </xsl:call-template>
      <xsl:call-template name="pruefe">
        <xsl:with-param name="test" select="round(100 * number($summen/cbc:PayableAmount)) = round(100 * (number($summen/cbc:TaxInclusiveAmount) - sum($summen/cbc:PrepaidAmount) + sum($summen/cbc:PayableRoundingAmount)))"/>
        <xsl:with-param name="id">BR-CO-16</xsl:with-param>
        <xsl:with-param name="ort" select="$ort"/>
        <xsl:with-param name="text">[BR-CO-16]-Amount due for payment (BT-115) = Invoice total amount with VAT (BT-112) -Paid amount (BT-113) +Rounding amount (BT-114).</xsl:with-param>
      </xsl:call-template>
    </xsl:if>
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
