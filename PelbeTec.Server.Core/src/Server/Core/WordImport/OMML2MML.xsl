<?xml version="1.0" encoding="UTF-8"?>
<!-- Word equations (OMML) to presentation MathML: runs, fractions, scripts, radicals, n-ary
     operators, delimiters, matrices, equation arrays, accents, bars, group characters,
     limits, functions and boxes. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
  xmlns:m="http://schemas.openxmlformats.org/officeDocument/2006/math"
  xmlns="http://www.w3.org/1998/Math/MathML" exclude-result-prefixes="m">
  <xsl:output method="xml" omit-xml-declaration="yes" indent="no"/>

  <xsl:variable name="ops" select="'+-=&lt;&gt;()[]{}|/*,;:!?.±×÷−∓∙·⋅≤≥≠≈≡∼≅∝∞∑∏∐∫∬∭∮√∂∇→←↑↓↔⇒⇐⇔∈∉∋⊂⊃⊆⊇∪∩∧∨¬∀∃∄∠⊥∥°′″%&amp;~^⟨⟩⌊⌋⌈⌉…⋯∖'"/>

  <xsl:template match="m:oMathPara">
    <xsl:for-each select="m:oMath"><math display="block"><xsl:apply-templates/></math></xsl:for-each>
  </xsl:template>
  <xsl:template match="m:oMath"><math><xsl:apply-templates/></math></xsl:template>

  <!-- property elements and stray text -->
  <xsl:template match="text()"/>
  <xsl:template match="*[substring(local-name(), string-length(local-name()) - 1) = 'Pr']"/>

  <!-- argument slots become rows -->
  <xsl:template match="m:e | m:num | m:den | m:sub | m:sup | m:deg | m:lim | m:fName | m:box | m:phant">
    <mrow><xsl:apply-templates/></mrow>
  </xsl:template>

  <!-- on/off property: present without a value means on -->
  <xsl:template name="on">
    <xsl:param name="n"/>
    <xsl:if test="$n and (not($n/@m:val) or $n/@m:val = '1' or $n/@m:val = 'on' or $n/@m:val = 'true')">1</xsl:if>
  </xsl:template>

  <!-- ===== runs ===== -->
  <xsl:template match="m:r">
    <xsl:variable name="t"><xsl:for-each select="m:t"><xsl:value-of select="."/></xsl:for-each></xsl:variable>
    <xsl:choose>
      <xsl:when test="m:rPr/m:nor or m:rPr/m:lit"><mtext><xsl:value-of select="$t"/></mtext></xsl:when>
      <xsl:otherwise>
        <xsl:call-template name="chars">
          <xsl:with-param name="s" select="$t"/>
          <xsl:with-param name="plain" select="m:rPr/m:sty/@m:val = 'p'"/>
        </xsl:call-template>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- one element per character; digits (with a decimal point) join into one mn, and letters of
       upright (plain) text into one mi, so "sin" stays a word -->
  <xsl:template name="chars">
    <xsl:param name="s"/>
    <xsl:param name="num" select="''"/>
    <xsl:param name="word" select="''"/>
    <xsl:param name="plain" select="false()"/>
    <xsl:variable name="c" select="substring($s, 1, 1)"/>
    <xsl:variable name="rest" select="substring($s, 2)"/>
    <xsl:variable name="digit" select="$c != '' and (contains('0123456789', $c) or ($c = '.' and $num != '' and substring($rest, 1, 1) != '' and contains('0123456789', substring($rest, 1, 1))))"/>
    <xsl:variable name="letter" select="$plain and $c != '' and $c != ' ' and not(contains('0123456789', $c)) and not(contains($ops, $c))"/>
    <xsl:if test="$num != '' and not($digit)"><mn><xsl:value-of select="$num"/></mn></xsl:if>
    <xsl:if test="$word != '' and not($letter)">
      <mi><xsl:if test="string-length($word) = 1"><xsl:attribute name="mathvariant">normal</xsl:attribute></xsl:if><xsl:value-of select="$word"/></mi>
    </xsl:if>
    <xsl:if test="$c != ''">
      <xsl:if test="not($digit or $letter)">
        <xsl:choose>
          <xsl:when test="$c = ' '"><mspace width="0.25em"/></xsl:when>
          <xsl:when test="contains($ops, $c)"><mo><xsl:value-of select="$c"/></mo></xsl:when>
          <xsl:otherwise><mi><xsl:value-of select="$c"/></mi></xsl:otherwise>
        </xsl:choose>
      </xsl:if>
      <xsl:call-template name="chars">
        <xsl:with-param name="s" select="$rest"/>
        <xsl:with-param name="num" select="concat(substring($num, 1, string-length($num) * $digit), substring($c, 1, number($digit)))"/>
        <xsl:with-param name="word" select="concat(substring($word, 1, string-length($word) * $letter), substring($c, 1, number($letter)))"/>
        <xsl:with-param name="plain" select="$plain"/>
      </xsl:call-template>
    </xsl:if>
  </xsl:template>

  <!-- ===== fractions ===== -->
  <xsl:template match="m:f">
    <xsl:variable name="type" select="m:fPr/m:type/@m:val"/>
    <xsl:choose>
      <xsl:when test="$type = 'lin'">
        <mrow><xsl:apply-templates select="m:num"/><mo>/</mo><xsl:apply-templates select="m:den"/></mrow>
      </xsl:when>
      <xsl:otherwise>
        <mfrac>
          <xsl:if test="$type = 'noBar'"><xsl:attribute name="linethickness">0</xsl:attribute></xsl:if>
          <xsl:if test="$type = 'skw'"><xsl:attribute name="bevelled">true</xsl:attribute></xsl:if>
          <xsl:apply-templates select="m:num"/><xsl:apply-templates select="m:den"/>
        </mfrac>
      </xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- ===== scripts ===== -->
  <xsl:template match="m:sSub"><msub><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:sub"/></msub></xsl:template>
  <xsl:template match="m:sSup"><msup><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:sup"/></msup></xsl:template>
  <xsl:template match="m:sSubSup">
    <msubsup><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:sub"/><xsl:apply-templates select="m:sup"/></msubsup>
  </xsl:template>
  <xsl:template match="m:sPre">
    <mmultiscripts><xsl:apply-templates select="m:e"/><mprescripts/><xsl:apply-templates select="m:sub"/><xsl:apply-templates select="m:sup"/></mmultiscripts>
  </xsl:template>

  <!-- ===== radicals ===== -->
  <xsl:template match="m:rad">
    <xsl:variable name="hide"><xsl:call-template name="on"><xsl:with-param name="n" select="m:radPr/m:degHide"/></xsl:call-template></xsl:variable>
    <xsl:choose>
      <xsl:when test="$hide = '1' or not(m:deg/*[not(self::m:ctrlPr)])"><msqrt><xsl:apply-templates select="m:e"/></msqrt></xsl:when>
      <xsl:otherwise><mroot><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:deg"/></mroot></xsl:otherwise>
    </xsl:choose>
  </xsl:template>

  <!-- ===== n-ary operators (sum, product, integral) ===== -->
  <xsl:template match="m:nary">
    <xsl:variable name="pr" select="m:naryPr"/>
    <xsl:variable name="chr">
      <xsl:choose>
        <xsl:when test="$pr/m:chr"><xsl:value-of select="$pr/m:chr/@m:val"/></xsl:when>
        <xsl:otherwise>∫</xsl:otherwise>
      </xsl:choose>
    </xsl:variable>
    <xsl:variable name="noSub"><xsl:call-template name="on"><xsl:with-param name="n" select="$pr/m:subHide"/></xsl:call-template></xsl:variable>
    <xsl:variable name="noSup"><xsl:call-template name="on"><xsl:with-param name="n" select="$pr/m:supHide"/></xsl:call-template></xsl:variable>
    <xsl:variable name="under" select="$pr/m:limLoc/@m:val = 'undOvr' or (not($pr/m:limLoc) and $chr != '∫' and $chr != '∬' and $chr != '∭' and $chr != '∮')"/>
    <mrow>
      <xsl:choose>
        <xsl:when test="$noSub = '1' and $noSup = '1'"><mo largeop="true"><xsl:value-of select="$chr"/></mo></xsl:when>
        <xsl:when test="$noSup = '1' and $under"><munder><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sub"/></munder></xsl:when>
        <xsl:when test="$noSup = '1'"><msub><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sub"/></msub></xsl:when>
        <xsl:when test="$noSub = '1' and $under"><mover><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sup"/></mover></xsl:when>
        <xsl:when test="$noSub = '1'"><msup><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sup"/></msup></xsl:when>
        <xsl:when test="$under">
          <munderover><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sub"/><xsl:apply-templates select="m:sup"/></munderover>
        </xsl:when>
        <xsl:otherwise>
          <msubsup><mo largeop="true"><xsl:value-of select="$chr"/></mo><xsl:apply-templates select="m:sub"/><xsl:apply-templates select="m:sup"/></msubsup>
        </xsl:otherwise>
      </xsl:choose>
      <xsl:apply-templates select="m:e"/>
    </mrow>
  </xsl:template>

  <!-- ===== delimiters ===== -->
  <xsl:template match="m:d">
    <xsl:variable name="pr" select="m:dPr"/>
    <xsl:variable name="sep">
      <xsl:choose><xsl:when test="$pr/m:sepChr"><xsl:value-of select="$pr/m:sepChr/@m:val"/></xsl:when><xsl:otherwise>|</xsl:otherwise></xsl:choose>
    </xsl:variable>
    <mrow>
      <xsl:variable name="beg">
        <xsl:choose><xsl:when test="$pr/m:begChr"><xsl:value-of select="$pr/m:begChr/@m:val"/></xsl:when><xsl:otherwise>(</xsl:otherwise></xsl:choose>
      </xsl:variable>
      <xsl:if test="$beg != ''"><mo fence="true"><xsl:value-of select="$beg"/></mo></xsl:if>
      <xsl:for-each select="m:e">
        <xsl:if test="position() > 1"><mo separator="true"><xsl:value-of select="$sep"/></mo></xsl:if>
        <xsl:apply-templates select="."/>
      </xsl:for-each>
      <xsl:variable name="end">
        <xsl:choose><xsl:when test="$pr/m:endChr"><xsl:value-of select="$pr/m:endChr/@m:val"/></xsl:when><xsl:otherwise>)</xsl:otherwise></xsl:choose>
      </xsl:variable>
      <xsl:if test="$end != ''"><mo fence="true"><xsl:value-of select="$end"/></mo></xsl:if>
    </mrow>
  </xsl:template>

  <!-- ===== matrices and equation arrays ===== -->
  <xsl:template match="m:m">
    <mtable><xsl:for-each select="m:mr"><mtr><xsl:for-each select="m:e"><mtd><xsl:apply-templates select="."/></mtd></xsl:for-each></mtr></xsl:for-each></mtable>
  </xsl:template>
  <xsl:template match="m:eqArr">
    <mtable columnalign="left"><xsl:for-each select="m:e"><mtr><mtd><xsl:apply-templates select="."/></mtd></mtr></xsl:for-each></mtable>
  </xsl:template>

  <!-- ===== accents, bars, group characters, limits ===== -->
  <xsl:template match="m:acc">
    <mover accent="true">
      <xsl:apply-templates select="m:e"/>
      <mo><xsl:choose><xsl:when test="m:accPr/m:chr"><xsl:value-of select="m:accPr/m:chr/@m:val"/></xsl:when><xsl:otherwise>&#x302;</xsl:otherwise></xsl:choose></mo>
    </mover>
  </xsl:template>
  <xsl:template match="m:bar">
    <xsl:choose>
      <xsl:when test="m:barPr/m:pos/@m:val = 'top'"><mover accent="true"><xsl:apply-templates select="m:e"/><mo>&#xAF;</mo></mover></xsl:when>
      <xsl:otherwise><munder accentunder="true"><xsl:apply-templates select="m:e"/><mo>&#x332;</mo></munder></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="m:groupChr">
    <xsl:variable name="chr"><xsl:choose><xsl:when test="m:groupChrPr/m:chr"><xsl:value-of select="m:groupChrPr/m:chr/@m:val"/></xsl:when><xsl:otherwise>&#x23DF;</xsl:otherwise></xsl:choose></xsl:variable>
    <xsl:choose>
      <xsl:when test="m:groupChrPr/m:pos/@m:val = 'top'"><mover><xsl:apply-templates select="m:e"/><mo><xsl:value-of select="$chr"/></mo></mover></xsl:when>
      <xsl:otherwise><munder><xsl:apply-templates select="m:e"/><mo><xsl:value-of select="$chr"/></mo></munder></xsl:otherwise>
    </xsl:choose>
  </xsl:template>
  <xsl:template match="m:limLow"><munder><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:lim"/></munder></xsl:template>
  <xsl:template match="m:limUpp"><mover><xsl:apply-templates select="m:e"/><xsl:apply-templates select="m:lim"/></mover></xsl:template>

  <!-- ===== functions and boxes ===== -->
  <xsl:template match="m:func">
    <mrow><xsl:apply-templates select="m:fName"/><mo>&#x2061;</mo><xsl:apply-templates select="m:e"/></mrow>
  </xsl:template>
  <xsl:template match="m:borderBox"><menclose notation="box"><xsl:apply-templates select="m:e"/></menclose></xsl:template>
</xsl:stylesheet>
