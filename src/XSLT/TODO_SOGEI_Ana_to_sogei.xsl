<?xml version="1.0" encoding="utf-8"?>
<!-- Turns the host's Publ_Impegnativa XML into the prescription upload document (RicetteMIR).
     SendToMefManager fills Testata/PinCode, RicettaI/Bar1, Bar2 and Ricetta2 afterwards. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
  <xsl:output method="xml" indent="yes"/>
  <xsl:template match="/Publ_Impegnativa">
    <RicetteMIR>
      <Testata>
        <PinCode/>
      </Testata>
      <RicettaI>
        <Bar1/>
        <Bar2/>
        <Ricetta1/>
        <Ricetta2/>
        <CodiceFiscale><xsl:value-of select="Elenco_pazienti/PAZIENTE/PERSONA/codice_fiscale"/></CodiceFiscale>
        <DataCompilazione><xsl:value-of select="data_prescrizione"/></DataCompilazione>
        <xsl:for-each select="Elenco_prescrizioni_farmaci/PRESCRIZIONE_FARMACO | Elenco_prescrizioni_accertamenti/PRESCRIZIONE_ACCERTAMENTO | Elenco_prescrizioni_varie/PRESCRIZIONE_VARIA">
          <Prescrizione>
            <Descrizione><xsl:value-of select="nome_prescrizione"/></Descrizione>
            <CodiceProdotto><xsl:value-of select="codice_minsan"/></CodiceProdotto>
            <GruppoEquivalenza><xsl:value-of select="codice_equivalenza"/></GruppoEquivalenza>
            <Quantita><xsl:value-of select="quantita"/></Quantita>
          </Prescrizione>
        </xsl:for-each>
      </RicettaI>
    </RicetteMIR>
  </xsl:template>
</xsl:stylesheet>
