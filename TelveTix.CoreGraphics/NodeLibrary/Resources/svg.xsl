<?xml version="1.0" encoding="utf-8"?>
<!-- Converts an SVG document into the node XML read by Node.Deserialize (root <node xsi:type="CanvasNode">). -->
<xsl:stylesheet version="1.0"
	xmlns:xsl="http://www.w3.org/1999/XSL/Transform"
	xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">

	<xsl:output method="xml" encoding="utf-8" indent="yes"/>

	<xsl:key name="byid" match="*[@id]" use="@id"/>

	<!-- the outermost svg element becomes the canvas, sized by its viewBox (whose origin moves to 0,0) or else by width/height -->
	<xsl:template match="/*[local-name()='svg']" priority="1">
		<xsl:variable name="vb" select="normalize-space(translate(@viewBox, ',', ' '))"/>
		<xsl:variable name="vbsize" select="substring-after(substring-after($vb, ' '), ' ')"/>
		<node xsi:type="CanvasNode" visible="true">
			<xsl:call-template name="id"/>
			<xsl:if test="$vb">
				<transform><xsl:value-of select="concat('translate(', -substring-before($vb, ' '), ',', -substring-before(substring-after($vb, ' '), ' '), ')')"/></transform>
			</xsl:if>
			<xsl:apply-templates select="*"/>
			<dimensions>
				<xsl:choose>
					<xsl:when test="$vb">
						<Width><xsl:value-of select="substring-before($vbsize, ' ')"/></Width>
						<Height><xsl:value-of select="substring-after($vbsize, ' ')"/></Height>
					</xsl:when>
					<xsl:otherwise>
						<Width><xsl:value-of select="number(concat('0', translate(@width, 'px', '')))"/></Width>
						<Height><xsl:value-of select="number(concat('0', translate(@height, 'px', '')))"/></Height>
					</xsl:otherwise>
				</xsl:choose>
			</dimensions>
		</node>
	</xsl:template>

	<!-- groups (and nested svg, a, switch) -->
	<xsl:template match="*[local-name()='g' or local-name()='svg' or local-name()='a' or local-name()='switch']">
		<node visible="true">
			<xsl:call-template name="id"/>
			<xsl:call-template name="transform"/>
			<xsl:apply-templates select="*"/>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='rect']">
		<xsl:variable name="rx" select="sum(@rx | @ry[not(../@rx)])"/>
		<xsl:variable name="ry" select="sum(@ry | @rx[not(../@ry)])"/>
		<node xsi:type="RectangleNode" visible="true" xradius="{$rx}" yradius="{$ry}">
			<xsl:call-template name="shape">
				<xsl:with-param name="x" select="sum(@x)"/>
				<xsl:with-param name="y" select="sum(@y)"/>
				<xsl:with-param name="w" select="sum(@width)"/>
				<xsl:with-param name="h" select="sum(@height)"/>
			</xsl:call-template>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='circle']">
		<node xsi:type="EllipseNode" visible="true">
			<xsl:call-template name="shape">
				<xsl:with-param name="x" select="sum(@cx) - sum(@r)"/>
				<xsl:with-param name="y" select="sum(@cy) - sum(@r)"/>
				<xsl:with-param name="w" select="2 * sum(@r)"/>
				<xsl:with-param name="h" select="2 * sum(@r)"/>
			</xsl:call-template>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='ellipse']">
		<node xsi:type="EllipseNode" visible="true">
			<xsl:call-template name="shape">
				<xsl:with-param name="x" select="sum(@cx) - sum(@rx)"/>
				<xsl:with-param name="y" select="sum(@cy) - sum(@ry)"/>
				<xsl:with-param name="w" select="2 * sum(@rx)"/>
				<xsl:with-param name="h" select="2 * sum(@ry)"/>
			</xsl:call-template>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='path']">
		<node xsi:type="PathNode" visible="true" d="{@d}">
			<xsl:call-template name="shape"/>
		</node>
	</xsl:template>

	<!-- polylines and polygons become paths: "M" followed by the points draws lines through them -->
	<xsl:template match="*[local-name()='polyline' or local-name()='polygon']">
		<node xsi:type="PathNode" visible="true">
			<xsl:attribute name="d">
				<xsl:value-of select="concat('M ', normalize-space(@points))"/>
				<xsl:if test="local-name()='polygon'"> z</xsl:if>
			</xsl:attribute>
			<xsl:call-template name="shape"/>
		</node>
	</xsl:template>

	<!-- a LineNode draws with its fill colour, so the stroke goes there -->
	<xsl:template match="*[local-name()='line']">
		<xsl:variable name="stroke">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'stroke'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="width">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'stroke-width'"/></xsl:call-template>
		</xsl:variable>
		<node xsi:type="LineNode" visible="true" line-thickness="{concat(translate($width, 'px', ''), substring('1', 1, number($width = '')))}">
			<xsl:call-template name="id"/>
			<xsl:call-template name="transform"/>
			<style fill="{concat($stroke, substring('none', 1, 4 * number($stroke = '')))}"/>
			<start><X><xsl:value-of select="sum(@x1)"/></X><Y><xsl:value-of select="sum(@y1)"/></Y></start>
			<end><X><xsl:value-of select="sum(@x2)"/></X><Y><xsl:value-of select="sum(@y2)"/></Y></end>
		</node>
	</xsl:template>

	<!-- text is placed with its baseline near y; the font comes from font-family, font-size and font-weight -->
	<xsl:template match="*[local-name()='text']">
		<xsl:variable name="size">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'font-size'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="px" select="concat(translate($size, 'px', ''), substring('16', 1, 2 * number($size = '')))"/>
		<xsl:variable name="family">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'font-family'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="weight">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'font-weight'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="anchor">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'text-anchor'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="text" select="normalize-space(.)"/>
		<xsl:variable name="w" select="string-length($text) * $px"/>
		<node xsi:type="TextNode" visible="true" antialias="true" verticalAlignment="Near">
			<xsl:attribute name="horizontalAlignment">
				<xsl:choose>
					<xsl:when test="$anchor = 'middle'">Center</xsl:when>
					<xsl:when test="$anchor = 'end'">Far</xsl:when>
					<xsl:otherwise>Near</xsl:otherwise>
				</xsl:choose>
			</xsl:attribute>
			<xsl:call-template name="shape">
				<xsl:with-param name="x" select="sum(@x) - $w * number($anchor = 'end') - $w * 0.5 * number($anchor = 'middle')"/>
				<xsl:with-param name="y" select="sum(@y) - $px"/>
				<xsl:with-param name="w" select="$w"/>
				<xsl:with-param name="h" select="$px * 1.5"/>
			</xsl:call-template>
			<text><xsl:value-of select="$text"/></text>
			<font>
				<xsl:value-of select="concat(translate(substring-before(concat($family, ','), ','), concat('&quot;', &quot;'&quot;), ''), substring('Arial', 1, 5 * number($family = '')), ', ', $px, 'px')"/>
				<xsl:if test="$weight = 'bold' or $weight &gt;= 600">, style=Bold</xsl:if>
			</font>
		</node>
	</xsl:template>

	<!-- a gradient referenced by url(#id) is looked up among the children of the shape that uses it -->
	<xsl:template match="*[local-name()='linearGradient']" mode="paint">
		<xsl:variable name="stops" select=". | key('byid', substring-after(@*[local-name()='href'], '#'))[not(current()/*[local-name()='stop'])]"/>
		<node xsi:type="LinearGradientNode" id="{translate(@id, '.', '_')}">
			<xsl:call-template name="gradient"/>
			<xsl:attribute name="x1"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@x1"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="y1"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@y1"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="x2"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@x2"/><xsl:with-param name="default" select="1"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="y2"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@y2"/></xsl:call-template></xsl:attribute>
			<xsl:apply-templates select="$stops/*[local-name()='stop']"/>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='radialGradient']" mode="paint">
		<xsl:variable name="stops" select=". | key('byid', substring-after(@*[local-name()='href'], '#'))[not(current()/*[local-name()='stop'])]"/>
		<xsl:variable name="cx"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@cx"/><xsl:with-param name="default" select="0.5"/></xsl:call-template></xsl:variable>
		<xsl:variable name="cy"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@cy"/><xsl:with-param name="default" select="0.5"/></xsl:call-template></xsl:variable>
		<node xsi:type="RadialGradientNode" id="{translate(@id, '.', '_')}" cx="{$cx}" cy="{$cy}">
			<xsl:call-template name="gradient"/>
			<xsl:attribute name="radius"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@r"/><xsl:with-param name="default" select="0.5"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="fx"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@fx"/><xsl:with-param name="default" select="$cx"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="fy"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@fy"/><xsl:with-param name="default" select="$cy"/></xsl:call-template></xsl:attribute>
			<xsl:apply-templates select="$stops/*[local-name()='stop']"/>
		</node>
	</xsl:template>

	<xsl:template match="*[local-name()='stop']">
		<xsl:variable name="color">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'stop-color'"/><xsl:with-param name="inherit" select="false()"/></xsl:call-template>
		</xsl:variable>
		<gradientStop>
			<xsl:attribute name="offset"><xsl:call-template name="fraction"><xsl:with-param name="v" select="@offset"/></xsl:call-template></xsl:attribute>
			<xsl:attribute name="color"><xsl:value-of select="concat($color, substring('black', 1, 5 * number($color = '')))"/></xsl:attribute>
		</gradientStop>
	</xsl:template>

	<xsl:template name="gradient">
		<xsl:if test="@gradientUnits = 'userSpaceOnUse'">
			<xsl:attribute name="coordinateSpace">Current</xsl:attribute>
		</xsl:if>
		<xsl:attribute name="tileMethod">
			<xsl:choose>
				<xsl:when test="@spreadMethod = 'repeat'">Repeat</xsl:when>
				<xsl:when test="@spreadMethod = 'reflect'">Reflect</xsl:when>
				<xsl:otherwise>Hold</xsl:otherwise>
			</xsl:choose>
		</xsl:attribute>
		<xsl:if test="@gradientTransform">
			<gradientTransform><xsl:value-of select="@gradientTransform"/></gradientTransform>
		</xsl:if>
	</xsl:template>

	<!-- a number or percentage as a number (50% gives 0.5) -->
	<xsl:template name="fraction">
		<xsl:param name="v"/>
		<xsl:param name="default" select="0"/>
		<xsl:choose>
			<xsl:when test="not($v)"><xsl:value-of select="$default"/></xsl:when>
			<xsl:when test="contains($v, '%')"><xsl:value-of select="substring-before($v, '%') div 100"/></xsl:when>
			<xsl:otherwise><xsl:value-of select="number($v)"/></xsl:otherwise>
		</xsl:choose>
	</xsl:template>

	<!-- the parts every shape node shares: id, transform, style, rectangle and referenced gradients
		(ids lose their dots, which node ids cannot hold) -->
	<xsl:template name="shape">
		<xsl:param name="x" select="0"/>
		<xsl:param name="y" select="0"/>
		<xsl:param name="w" select="0"/>
		<xsl:param name="h" select="0"/>
		<xsl:variable name="fill">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'fill'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="stroke">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'stroke'"/></xsl:call-template>
		</xsl:variable>
		<xsl:variable name="width">
			<xsl:call-template name="prop"><xsl:with-param name="name" select="'stroke-width'"/></xsl:call-template>
		</xsl:variable>
		<xsl:call-template name="id"/>
		<xsl:call-template name="transform"/>
		<xsl:apply-templates select="key('byid', substring-before(substring-after($fill, 'url(#'), ')'))" mode="paint"/>
		<xsl:if test="substring-before(substring-after($stroke, 'url(#'), ')') != substring-before(substring-after($fill, 'url(#'), ')')">
			<xsl:apply-templates select="key('byid', substring-before(substring-after($stroke, 'url(#'), ')'))" mode="paint"/>
		</xsl:if>
		<style fill="{translate(concat($fill, substring('black', 1, 5 * number($fill = ''))), '.', '_')}"
			stroke="{translate(concat($stroke, substring('none', 1, 4 * number($stroke = ''))), '.', '_')}"
			stroke-thickness="{concat(translate($width, 'px', ''), substring('1', 1, number($width = '')))}"/>
		<rect>
			<X><xsl:value-of select="$x"/></X>
			<Y><xsl:value-of select="$y"/></Y>
			<Width><xsl:value-of select="$w"/></Width>
			<Height><xsl:value-of select="$h"/></Height>
		</rect>
	</xsl:template>

	<xsl:template name="id">
		<xsl:if test="@id">
			<xsl:attribute name="id"><xsl:value-of select="translate(@id, '.', '_')"/></xsl:attribute>
		</xsl:if>
	</xsl:template>

	<!-- the node's Matrix2D reads SVG transform lists -->
	<xsl:template name="transform">
		<xsl:if test="@transform">
			<transform><xsl:value-of select="@transform"/></transform>
		</xsl:if>
	</xsl:template>

	<!-- a presentation property: from style="name:value", else the attribute, else (when inherited) the nearest ancestor's -->
	<xsl:template name="prop">
		<xsl:param name="name"/>
		<xsl:param name="node" select="."/>
		<xsl:param name="inherit" select="true()"/>
		<xsl:variable name="style" select="substring-before(substring-after(concat(';', translate($node/@style, ' ', ''), ';'), concat(';', $name, ':')), ';')"/>
		<xsl:choose>
			<xsl:when test="$style != ''"><xsl:value-of select="$style"/></xsl:when>
			<xsl:when test="$node/@*[local-name() = $name]"><xsl:value-of select="normalize-space($node/@*[local-name() = $name])"/></xsl:when>
			<xsl:when test="$inherit and $node/parent::*">
				<xsl:call-template name="prop">
					<xsl:with-param name="name" select="$name"/>
					<xsl:with-param name="node" select="$node/parent::*"/>
				</xsl:call-template>
			</xsl:when>
		</xsl:choose>
	</xsl:template>

	<!-- everything else (defs, title, metadata, unknown elements and text) draws nothing -->
	<xsl:template match="*"/>
	<xsl:template match="text()"/>
</xsl:stylesheet>
