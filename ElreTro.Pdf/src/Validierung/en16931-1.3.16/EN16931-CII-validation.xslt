<?xml version="1.0" encoding="UTF-8"?>
<!--
  EN 16931 business rules for UN/CEFACT CII D16B, written for this program in their plainest working
  form: an XSLT 1.0 stylesheet (run by the Saxon stand-in on System.Xml.Xsl) that writes SVRL for a
  small set of the CEN rules, under the CEN rule ids. Not the CEN 1.3.16 artefact.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
    xmlns:udt="urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"
    exclude-result-prefixes="rsm ram udt">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <xsl:variable name="wurzel">/*:CrossIndustryInvoice[namespace-uri()='urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100'][1]</xsl:variable>
  <xsl:variable name="ram">[namespace-uri()='urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100']</xsl:variable>
  <xsl:variable name="rsm">[namespace-uri()='urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100']</xsl:variable>

  <xsl:template match="/">
    <svrl:schematron-output title="EN16931 model bound to CII" schemaVersion="iso">
      <svrl:active-pattern id="EN16931-CII-Model" name="EN16931-CII-Model"/>
      <xsl:apply-templates select="rsm:CrossIndustryInvoice"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="rsm:CrossIndustryInvoice">
    <xsl:variable name="vorgang" select="rsm:SupplyChainTradeTransaction"/>
    <xsl:variable name="vereinbarung" select="$vorgang/ram:ApplicableHeaderTradeAgreement"/>
    <xsl:variable name="abrechnung" select="$vorgang/ram:ApplicableHeaderTradeSettlement"/>
    <svrl:fired-rule context="/rsm:CrossIndustryInvoice"/>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID) != ''"/>
      <xsl:with-param name="id">BR-01</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-01]-An Invoice shall have a Specification identifier (BT-24).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(rsm:ExchangedDocument/ram:ID) != ''"/>
      <xsl:with-param name="id">BR-02</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-02]-An Invoice shall have an Invoice number (BT-1).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString) != ''"/>
      <xsl:with-param name="id">BR-03</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-03]-An Invoice shall have an Invoice issue date (BT-2).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space(rsm:ExchangedDocument/ram:TypeCode) != ''"/>
      <xsl:with-param name="id">BR-04</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-04]-An Invoice shall have an Invoice type code (BT-3).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space($abrechnung/ram:InvoiceCurrencyCode) != ''"/>
      <xsl:with-param name="id">BR-05</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-05]-An Invoice shall have an Invoice currency code (BT-5).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space($vereinbarung/ram:SellerTradeParty/ram:Name) != ''"/>
      <xsl:with-param name="id">BR-06</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-06]-An Invoice shall contain the Seller name (BT-27).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space($vereinbarung/ram:BuyerTradeParty/ram:Name) != ''"/>
      <xsl:with-param name="id">BR-07</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-07]-An Invoice shall contain the Buyer name (BT-44).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="count($vorgang/ram:IncludedSupplyChainTradeLineItem) &gt; 0"/>
      <xsl:with-param name="id">BR-16</xsl:with-param>
      <xsl:with-param name="ort" select="$wurzel"/>
      <xsl:with-param name="text">[BR-16]-An Invoice shall have at least one Invoice line (BG-25).</xsl:with-param>
    </xsl:call-template>
    <xsl:apply-templates select="$abrechnung/ram:SpecifiedTradeSettlementHeaderMonetarySummation">
      <xsl:with-param name="waehrung" select="normalize-space($abrechnung/ram:InvoiceCurrencyCode)"/>
    </xsl:apply-templates>
  </xsl:template>

  <xsl:template match="ram:SpecifiedTradeSettlementHeaderMonetarySummation">
    <xsl:param name="waehrung"/>
    <xsl:variable name="ort" select="concat($wurzel, '/*:SupplyChainTradeTransaction', $rsm, '[1]/*:ApplicableHeaderTradeSettlement', $ram, '[1]/*:SpecifiedTradeSettlementHeaderMonetarySummation', $ram, '[1]')"/>
    <!-- Amounts are compared in whole cents, so binary fractions of the doubles do not count. -->
    <xsl:variable name="steuer" select="sum(ram:TaxTotalAmount[@currencyID = $waehrung])"/>
    <svrl:fired-rule context="//ram:SpecifiedTradeSettlementHeaderMonetarySummation"/>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="round(100 * number(ram:GrandTotalAmount)) = round(100 * (number(ram:TaxBasisTotalAmount) + $steuer))"/>
      <xsl:with-param name="id">BR-CO-15</xsl:with-param>
      <xsl:with-param name="ort" select="$ort"/>
      <xsl:with-param name="text">[BR-CO-15]-Invoice total amount with VAT (BT-112) = Invoice total amount without VAT (BT-109) + Invoice total VAT amount (BT-110).</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="round(100 * number(ram:DuePayableAmount)) = round(100 * (number(ram:GrandTotalAmount) - sum(ram:TotalPrepaidAmount) + sum(ram:RoundingAmount)))"/>
      <xsl:with-param name="id">BR-CO-16</xsl:with-param>
      <xsl:with-param name="ort" select="$ort"/>
      <xsl:with-param name="text">[BR-CO-16]-Amount due for payment (BT-115) = Invoice total amount with VAT (BT-112) -Paid amount (BT-113) +Rounding amount (BT-114).</xsl:with-param>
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
