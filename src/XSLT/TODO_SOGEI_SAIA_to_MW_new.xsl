<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the national service's patient list (ElencoAssistitiDTO) into the practice's
     ElencoAssistiti format; ElencoAssistitiManager puts the doctor's fiscal code in place of
     #CFMEDICO#. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml"/>
  <xsl:template match="/">
    <ElencoAssistiti CodiceFiscaleMedico="#CFMEDICO#">
      <xsl:for-each select="//AssistitoDTO">
        <Assistito>
          <CodiceFiscale><xsl:value-of select="codiceFiscale"/></CodiceFiscale>
          <Cognome><xsl:value-of select="cognome"/></Cognome>
          <Nome><xsl:value-of select="nome"/></Nome>
          <Sesso><xsl:value-of select="sesso"/></Sesso>
          <DataNascita><xsl:value-of select="dataNascita"/></DataNascita>
          <ComuneNascita><xsl:value-of select="comuneNascita"/></ComuneNascita>
          <Indirizzo><xsl:value-of select="indirizzo"/></Indirizzo>
          <DataScelta><xsl:value-of select="dataScelta"/></DataScelta>
          <DataRevoca><xsl:value-of select="dataRevoca"/></DataRevoca>
        </Assistito>
      </xsl:for-each>
    </ElencoAssistiti>
  </xsl:template>
</xsl:stylesheet>
