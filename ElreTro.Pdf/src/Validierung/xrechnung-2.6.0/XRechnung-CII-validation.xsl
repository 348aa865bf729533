<?xml version="1.0" encoding="UTF-8"?>
<!--
  XRechnung rules (BR-DE) for UN/CEFACT CII, written for this program in their plainest working form:
  an XSLT 1.0 stylesheet (run by the Saxon stand-in on System.Xml.Xsl) that writes SVRL for a small set
  of the KoSIT rules, under the KoSIT rule ids. Not the KoSIT 2.6.0 artefact.
-->
<xsl:stylesheet version="1.0"
    xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
    xmlns:svrl="http://purl.oclc.org/dsdl/svrl"
    xmlns:rsm="urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"
    xmlns:ram="urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"
    exclude-result-prefixes="rsm ram">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <xsl:variable name="ram">[namespace-uri()='urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100']</xsl:variable>
  <xsl:variable name="vorgang">/*:CrossIndustryInvoice[namespace-uri()='urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100'][1]/*:SupplyChainTradeTransaction[namespace-uri()='urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100'][1]</xsl:variable>

  <xsl:template match="/">
    <svrl:schematron-output title="Schematron Version 2.6.0 - XRechnung 3.0.2 compatible - CII" schemaVersion="iso">
      <svrl:active-pattern id="cii-pattern" name="cii-pattern"/>
      <xsl:apply-templates select="rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction"/>
    </svrl:schematron-output>
  </xsl:template>

  <xsl:template match="rsm:SupplyChainTradeTransaction">
    <xsl:variable name="vereinbarung" select="ram:ApplicableHeaderTradeAgreement"/>
    <svrl:fired-rule context="/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction"/>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="ram:ApplicableHeaderTradeSettlement/ram:SpecifiedTradeSettlementPaymentMeans"/>
      <xsl:with-param name="id">BR-DE-1</xsl:with-param>
      <xsl:with-param name="ort" select="concat($vorgang, '/*:ApplicableHeaderTradeSettlement', $ram, '[1]')"/>
      <xsl:with-param name="text">[BR-DE-1] Eine Rechnung (INVOICE) muss Angaben zu "PAYMENT INSTRUCTIONS" (BG-16) enthalten.</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="$vereinbarung/ram:SellerTradeParty/ram:DefinedTradeContact"/>
      <xsl:with-param name="id">BR-DE-2</xsl:with-param>
      <xsl:with-param name="ort" select="concat($vorgang, '/*:ApplicableHeaderTradeAgreement', $ram, '[1]/*:SellerTradeParty', $ram, '[1]')"/>
      <xsl:with-param name="text">[BR-DE-2] Die Gruppe "SELLER CONTACT" (BG-6) muss übermittelt werden.</xsl:with-param>
    </xsl:call-template>
    <xsl:call-template name="pruefe">
      <xsl:with-param name="test" select="normalize-space($vereinbarung/ram:BuyerReference) != ''"/>
      <xsl:with-param name="id">BR-DE-15</xsl:with-param>
      <xsl:with-param name="ort" select="concat($vorgang, '/*:ApplicableHeaderTradeAgreement', $ram, '[1]')"/>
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
