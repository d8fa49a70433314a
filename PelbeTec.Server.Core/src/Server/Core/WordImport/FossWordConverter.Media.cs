/*
 * Turns the media inside Word runs into HTML: equations into MathML, pictures into files in the
 * asset folder with <img> tags, and shapes into drawn PNGs. Omml runs OMML through an XSLT loaded
 * once from an embedded resource. Img reads a related part by id through PartOf, converts EMF and
 * WMF metafiles to PNG and saves the bytes with WriteAsset. ImgFromAlt, OleMath and RenderDrawing
 * choose what to write for alternate content, MathType objects and DrawingML shapes. RenderDrawing
 * draws each wps shape with Skia on a canvas measured in EMU, handing presets other than
 * rectangles, ellipses and lines to the autoshape drawer.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Xsl;
using DocumentFormat.OpenXml;
using PelbeTec.Server.Core.WordImport.Gdi;
using SkiaSharp;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using V = DocumentFormat.OpenXml.Vml;

namespace PelbeTec.Server.Core.WordImport;

public static partial class FossWordConverter
{
    sealed partial class Impl
    {
        // ---- Word equations (OMML) → MathML, through the XSLT embedded next to this file ----
        static readonly Lazy<XslCompiledTransform> Xsl = new(() =>
        {
            var asm = typeof(FossWordConverter).Assembly;
            // The first manifest resource whose name ends in OMML2MML.xsl is used, and First
            // throws if there is none; Lazy builds the transform once, on first use.
            var name = asm.GetManifestResourceNames().First(n => n.EndsWith("OMML2MML.xsl", StringComparison.Ordinal));
            using var s = asm.GetManifestResourceStream(name)!;
            using var r = XmlReader.Create(s);
            var x = new XslCompiledTransform();
            x.Load(r);
            return x;
        });

        static XslCompiledTransform LoadXsl() => Xsl.Value;

        string Omml(OpenXmlElement el)
        {
            try
            {
                // The element's outer XML is transformed as a fragment without an XML declaration,
                // so the MathML can sit inline in cell HTML.
                using var r = XmlReader.Create(new StringReader(el.OuterXml));
                var sw = new StringWriter();
                using (var w = XmlWriter.Create(sw, new XmlWriterSettings { OmitXmlDeclaration = true, ConformanceLevel = ConformanceLevel.Fragment }))
                    _xsl.Transform(r, w);
                return sw.ToString();
            }
            catch (Exception e) when (e is XmlException or XsltException)
            {
                // When the XML cannot be read or the transform fails, the equation's escaped plain
                // text is used instead.
                return Esc(el.InnerText);
            }
        }

        // ---- sizes in CSS pixels ----
        static (int w, int h) DrawingPx(W.Drawing d)
        {
            var ext = d.Descendants<DW.Extent>().FirstOrDefault();
            // Without an extent the size is (0, 0), which ImgTag treats as no size; otherwise the
            // EMU extent is divided by Emu and rounded.
            return ext == null ? (0, 0) : ((int)Math.Round((ext.Cx?.Value ?? 0) / Emu), (int)Math.Round((ext.Cy?.Value ?? 0) / Emu));
        }

        /// <summary>Size from the VML shape's style ("width:120pt;height:30pt").</summary>
        static (int w, int h) VmlPx(OpenXmlElement pict)
        {
            // Only the first shape element's style is read; a missing shape or style gives an
            // empty style and so a zero size.
            var style = At(pict.Descendants().FirstOrDefault(e => e.LocalName == "shape"), "style") ?? "";
            int Len(string prop)
            {
                var m = Regex.Match(style, prop + @"\s*:\s*([\d.]+)\s*(pt|in|px|cm|mm)?", RegexOptions.IgnoreCase);
                if (!m.Success || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return 0;
                // Lengths become CSS pixels at 96 per inch; points, or no unit, use 96/72.
                // Example: "width:120pt" gives 160 and "height:1in" gives 96; a value that does
                // not parse gives 0.
                return (int)Math.Round(v * m.Groups[2].Value.ToLowerInvariant() switch
                    { "in" => 96, "cm" => 96 / 2.54, "mm" => 96 / 25.4, "px" => 1, _ => 96 / 72.0 });
            }
            // The lookbehind stops names that merely end in width or height, such as min-width,
            // from matching.
            return (Len("(?<![-\\w])width"), Len("(?<![-\\w])height"));
        }

        // ---- pictures written to the asset folder ----
        string Img(string? relId, int w, int h)
        {
            // A missing or unreadable relationship yields no image.
            if (PartOf(relId) is not var (bytes, type, uriExt)) return "";
            // Known content types decide the extension; any other type uses the part name's
            // extension, lower-cased, which is how EMF and WMF parts are recognised.
            string ext = type switch
            {
                "image/png" => "png", "image/jpeg" => "jpg", "image/gif" => "gif", "image/bmp" => "bmp",
                "image/svg+xml" => "svg", "image/webp" => "webp", _ => uriExt.ToLowerInvariant(),
            };
            // If the metafile conversion yields null, the picture is dropped.
            if (ext is "emf" or "wmf")
            {
                // Browsers show neither: draw the metafile to PNG.
                var png = ext == "emf" ? Wmf.SkiaGdi.EmfToPng(bytes) : Wmf.SkiaGdi.WmfToPng(bytes);
                if (png == null) return "";
                (bytes, ext) = (png, "png");
            }
            // The src is the asset prefix plus the new file name.
            return ImgTag(WriteAsset(bytes, ext), w, h);
        }

        string WriteAsset(byte[] bytes, string ext)
        {
            Directory.CreateDirectory(_assetDir);
            string name;
            // Other tests may share the folder: never overwrite their pictures.
            do name = $"img{++_imgN}.{ext}"; while (File.Exists(Path.Combine(_assetDir, name)));
            File.WriteAllBytes(Path.Combine(_assetDir, name), bytes);
            return name;
        }

        string ImgTag(string name, int w, int h)
            => $"<img src=\"{_assetPrefix}/{name}\"" + (w > 0 && h > 0 ? $" width=\"{w}\" height=\"{h}\"" : "") + ">";

        string ImgFromAlt(AlternateContent ac)
        {
            // DrawingML choices are tried first, the embedded picture and then the shapes drawn by
            // RenderDrawing; VML pictures follow. The first non-empty result wins, and with none
            // the result is "".
            foreach (var d in ac.Descendants<W.Drawing>())
            {
                var (w, h) = DrawingPx(d);
                var s = Img(d.Descendants<A.Blip>().FirstOrDefault()?.Embed?.Value, w, h);
                if (s.Length == 0) s = RenderDrawing(d);
                if (s.Length > 0) return s;
            }
            foreach (var p in ac.Descendants<W.Picture>())
            {
                var (w, h) = VmlPx(p);
                var s = Img(p.Descendants<V.ImageData>().FirstOrDefault()?.RelationshipId?.Value, w, h);
                if (s.Length > 0) return s;
            }
            return "";
        }

        // ---- MathType OLE: Equation Native → MathML, else the MTEF in the preview, else the preview ----
        string OleMath(W.EmbeddedObject ole)
        {
            var oleObj = ole.Descendants().FirstOrDefault(e => e.LocalName == "OLEObject");
            var preview = ole.Descendants<V.ImageData>().FirstOrDefault()?.RelationshipId?.Value;
            // Only objects whose ProgID starts with "Equation", in any case, are read as
            // equations; any other object shows its preview picture.
            if ((At(oleObj, "ProgID") ?? "").StartsWith("Equation", StringComparison.OrdinalIgnoreCase))
            {
                byte[]? mtef = null;
                // The MTEF is first sought in the "/Equation Native" stream of the object's
                // compound-file part; a failed read leaves it null.
                try { mtef = PartOf(At(oleObj, "id")) is { } bin ? new WebSite.Helpers.CfbReader(bin.bytes).GetStream("/Equation Native") : null; }
                catch (Exception) { /* not a readable OLE container: look in the preview */ }
                // Next, the preview picture is searched for embedded MTEF.
                if (mtef == null && PartOf(preview) is { } pic && WebSite.MtefFromMetaExtractor.TryExtractMtef(pic.bytes, out var found)) mtef = found;
                if (mtef != null)
                {
                    // A conversion error falls through to the preview picture below.
                    try { return _mtef.ConvertToMathML(new WebSite.MtefReader(mtef).Records); }
                    catch (Exception) { /* unreadable MTEF: fall back to the preview picture */ }
                }
            }
            // The preview takes its size from the object's VML style.
            var (w, h) = VmlPx(ole);
            return Img(preview, w, h);
        }

        /// <summary>The related part's bytes, content type and file extension; null when it cannot be read.</summary>
        (byte[] bytes, string type, string ext)? PartOf(string? relId)
        {
            // An empty id, or a part that cannot be found or read, gives null instead of an
            // exception.
            if (string.IsNullOrEmpty(relId)) return null;
            try
            {
                var part = _main.GetPartById(relId);
                using var s = part.GetStream();
                using var ms = new MemoryStream();
                s.CopyTo(ms);
                // The extension comes from the part's URI, without its dot.
                return (ms.ToArray(), part.ContentType, Path.GetExtension(part.Uri.OriginalString).TrimStart('.'));
            }
            catch (Exception e) when (e is ArgumentOutOfRangeException or KeyNotFoundException or InvalidOperationException or IOException)
            {
                return null;
            }
        }

        // ---- DrawingML shapes (wps) drawn with Skia to PNG ----
        static readonly Dictionary<string, int> AutoShapeTypes = (
            "triangle:3 rtTriangle:4 diamond:6 parallelogram:7 trapezoid:8 pentagon:10 hexagon:11 heptagon:12 "
            + "octagon:13 decagon:14 dodecagon:15 star4:16 star5:17 star6:18 star7:19 round1Rect:27 round2DiagRect:28 "
            + "round2SameRect:29 snipRoundRect:30 snip1Rect:31 snip2DiagRect:32 snip2SameRect:33 plaque:34 teardrop:36 "
            + "homePlate:37 chevron:38 pie:40 blockArc:41 donut:42 noSmoking:43 rightArrow:44 leftArrow:45 upArrow:46 "
            + "downArrow:47 stripedRightArrow:48 notchedRightArrow:49 bentUpArrow:50 leftRightArrow:51 upDownArrow:52 "
            + "leftUpArrow:53 leftRightUpArrow:54 quadArrow:55 leftArrowCallout:56 rightArrowCallout:57 upArrowCallout:58 "
            + "downArrowCallout:59 leftRightArrowCallout:60 quadArrowCallout:62 bentArrow:63 uturnArrow:64 "
            + "circularArrow:65 leftCircularArrow:66 curvedRightArrow:68 curvedLeftArrow:69 curvedUpArrow:70 "
            + "curvedDownArrow:71 cube:73 can:74 lightningBolt:75 heart:76 sun:77 moon:78 smileyFace:79 "
            + "irregularSeal1:80 irregularSeal2:81 bevel:82 foldedCorner:83 frame:84 halfFrame:85 corner:86 "
            + "diagStripe:87 chord:88 arc:89 leftBracket:90 rightBracket:91 leftBrace:92 rightBrace:93 bracketPair:94 "
            + "bracePair:95 cloud:121 plus:131 flowChartProcess:132 flowChartDecision:133 flowChartInputOutput:134 "
            + "flowChartPredefinedProcess:135 flowChartInternalStorage:136 flowChartDocument:137 "
            + "flowChartMultidocument:138 flowChartTerminator:139 flowChartPreparation:140 flowChartManualInput:141 "
            + "flowChartManualOperation:142 flowChartConnector:143 flowChartPunchedCard:144 flowChartPunchedTape:145 "
            + "flowChartSummingJunction:146 flowChartOr:147 flowChartCollate:148 flowChartSort:149 flowChartExtract:150 "
            + "flowChartMerge:151 flowChartOnlineStorage:153 flowChartMagneticTape:154 flowChartMagneticDisk:155 "
            + "flowChartMagneticDrum:156 flowChartDisplay:157 flowChartDelay:158 flowChartAlternateProcess:159 "
            + "flowChartOfflineStorage:160 mathPlus:176 mathMinus:177 mathMultiply:178 mathDivide:179 mathEqual:180 "
            + "mathNotEqual:181").Split(' ').Select(s => s.Split(':')).ToDictionary(p => p[0], p => int.Parse(p[1]));

        string RenderDrawing(W.Drawing d)
        {
            var (w, h) = DrawingPx(d);
            var shapes = d.Descendants().Where(e => e.LocalName == "wsp" && e.NamespaceUri == NsWps).ToList();
            // Drawing needs a positive size and at least one wps shape; otherwise "" lets
            // ImgFromAlt try the next choice.
            if (w <= 0 || h <= 0 || shapes.Count == 0) return "";
            // The bitmap is Scale times the CSS size, while the img tag keeps w by h.
            using var bmp = new SKBitmap((int)(w * Scale), (int)(h * Scale));
            using (var canvas = new SKCanvas(bmp))
            {
                canvas.Clear(SKColors.Transparent);
                // Canvas units are EMU; a group maps its child space onto its extent.
                canvas.Scale((float)(Scale / Emu));
                // With a wpg group, child space from chOff across chExt is stretched onto the
                // group's extent and shifted so chOff sits at the bitmap's origin; the group's own
                // offset is not used, as the bitmap covers just the group.
                var grp = Desc(d, "wgp", NsWpg);
                var gx = Kid(Kid(grp, "grpSpPr", NsWpg), "xfrm", NsA);
                if (gx != null)
                {
                    var (_, _, ecx, ecy) = Box(gx, "off", "ext");
                    var (chx, chy, chcx, chcy) = Box(gx, "chOff", "chExt");
                    if (chcx > 0 && chcy > 0) canvas.Scale(ecx / chcx, ecy / chcy);
                    canvas.Translate(-chx, -chy);
                }
                else if (shapes.Count == 1)
                {
                    // A single ungrouped shape is shifted so its own offset lands at the origin;
                    // several ungrouped shapes keep their offsets.
                    var (ox, oy, _, _) = Box(Desc(shapes[0], "xfrm", NsA), "off", "ext");
                    canvas.Translate(-ox, -oy);
                }
                foreach (var wsp in shapes) DrawShape(canvas, wsp);
            }
            // The PNG is written through WriteAsset like any other picture.
            using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
            return ImgTag(WriteAsset(png.ToArray(), "png"), w, h);
        }

        // Angle presets take their first two adjust values in degrees (DrawingML: 60000ths).
        static readonly Dictionary<string, float[]> AngleDefaults = new()
        {
            ["arc"] = new[] { 270f, 0f }, ["pie"] = new[] { 0f, 270f }, ["chord"] = new[] { 45f, 270f },
            ["blockArc"] = new[] { 180f, 0f, 25000f },
        };

        /// <summary>Three adjust values for the autoshape drawer: the shape's own (a:avLst), else its defaults.</summary>
        static float[] Adjusts(OpenXmlElement? spPr, string prst)
        {
            // Angle presets start from their listed values, padded with 50000 to three; other
            // presets start from three 50000s. blockArc already lists three, so Take(3) keeps 180,
            // 0 and 25000.
            var adj = AngleDefaults.TryGetValue(prst, out var angles) ? angles.Concat(new[] { 50000f, 50000f }).Take(3).ToArray() : new[] { 50000f, 50000f, 50000f };
            var gds = Kids(Desc(spPr, "avLst", NsA), "gd", NsA).Take(3).ToList();
            // Up to three gd entries override in order, their "val N" formula read as N; for angle
            // presets the first two are divided by 60000. Example: pie with "val 5400000" gives 90
            // degrees.
            for (int i = 0; i < gds.Count; i++)
                if (float.TryParse((At(gds[i], "fmla") ?? "").Replace("val", "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    adj[i] = angles != null && i < 2 ? v / 60000f : v;
            return adj;
        }

        static (float x, float y, float cx, float cy) Box(OpenXmlElement? xfrm, string off, string ext)
        {
            // A missing element or attribute reads as 0.
            float F(OpenXmlElement? e, string a) => float.TryParse(At(e, a), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0f;
            var o = Kid(xfrm, off, NsA); var e = Kid(xfrm, ext, NsA);
            return (F(o, "x"), F(o, "y"), F(e, "cx"), F(e, "cy"));
        }

        void DrawShape(SKCanvas canvas, OpenXmlElement wsp)
        {
            var spPr = Kid(wsp, "spPr", NsWps);
            var xfrm = Kid(spPr, "xfrm", NsA);
            // Coordinates are EMU in the space RenderDrawing set up; missing xfrm values give a
            // zero-size box at the origin.
            var (x, y, cx, cy) = Box(xfrm, "off", "ext");
            var r = new SKRect(x, y, x + cx, y + cy);
            var prst = At(Desc(spPr, "prstGeom", NsA), "prst") ?? "rect";
            var style = Kid(wsp, "style", NsWps);
            var ln = Kid(spPr, "ln", NsA);
            // noFill wins, then the shape's solidFill, then the style's fillRef; with none of
            // these the shape is not filled.
            SKColor? fill = Kid(spPr, "noFill", NsA) != null ? null
                : Kid(spPr, "solidFill", NsA) is { } sf ? ColorFrom(sf, SKColors.White)
                : Kid(style, "fillRef", NsA) is { } fr ? ColorFrom(fr, SKColors.White) : null;
            // The outline is off only for an explicit noFill in ln; otherwise ColorFrom reads ln's
            // solidFill, or else the style's lnRef.
            SKColor? line = Kid(ln, "noFill", NsA) != null ? null
                : ColorFrom(Kid(ln, "solidFill", NsA) ?? Kid(style, "lnRef", NsA), SKColors.Black);
            // Line width is in EMU like the canvas, 9525 when ln has no w.
            float width = float.TryParse(At(ln, "w"), NumberStyles.Float, CultureInfo.InvariantCulture, out var lw) ? lw : 9525f;

            // Save and Restore scope this shape's rotation and flips, so the next shape starts
            // again from the transform RenderDrawing set.
            canvas.Save();
            // rot is in 60000ths of a degree and turns the shape about its box centre; e.g.
            // 5400000 gives 90.
            if (float.TryParse(At(xfrm, "rot"), NumberStyles.Float, CultureInfo.InvariantCulture, out var rot))
                canvas.RotateDegrees(rot / 60000f, r.MidX, r.MidY);
            if (At(xfrm, "flipH") is "1" or "true") canvas.Scale(-1, 1, r.MidX, r.MidY);
            if (At(xfrm, "flipV") is "1" or "true") canvas.Scale(1, -1, r.MidX, r.MidY);
            using var stroke = new SKPaint { Style = SKPaintStyle.Stroke, Color = line ?? SKColors.Transparent, StrokeWidth = width, IsAntialias = true, PathEffect = DashOf(ln, width) };
            using var fillPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = fill ?? SKColors.Transparent, IsAntialias = true };
            switch (prst)
            {
                case "rect" or "flowChartProcess":
                    canvas.DrawRect(r, fillPaint); if (line != null) canvas.DrawRect(r, stroke); break;
                case "roundRect":
                    // The corner radius is a sixth of the shorter side, e.g. 60 for a 600 by 360
                    // box.
                    var rad = Math.Min(cx, cy) / 6f;
                    canvas.DrawRoundRect(r, rad, rad, fillPaint); if (line != null) canvas.DrawRoundRect(r, rad, rad, stroke); break;
                case "ellipse" or "flowChartConnector":
                    canvas.DrawOval(r, fillPaint); if (line != null) canvas.DrawOval(r, stroke); break;
                case "line" or "straightConnector1":
                    // A line runs from the box's top-left corner to its bottom-right; the flips
                    // above turn it into the other diagonal.
                    if (line != null) { canvas.DrawLine(r.Left, r.Top, r.Right, r.Bottom, stroke); DrawArrows(canvas, ln, prst, r, stroke); }
                    break;
                // Other presets are drawn only when they have an outline and appear in
                // AutoShapeTypes, and then without fill. The drawer gets the box edges, line
                // width, preset number and three zeros, followed by the three adjust values.
                default:
                    // The other presets are outlined through the GDI+-style autoshape drawer.
                    if (line != null && AutoShapeTypes.TryGetValue(prst, out var type))
                        new OfficeAutoShape(new[] { r.Left, r.Top, r.Right, r.Bottom, width, type, 0, 0, 0 }.Concat(Adjusts(spPr, prst)).ToArray())
                            .Draw(new Graphics(canvas), r.MidX, r.MidY, new Axis());
                    break;
            }
            // Textbox text is drawn before Restore, so it follows the shape's rotation and flips.
            if (Desc(wsp, "txbxContent", NsW) is { } txbx) DrawTextbox(canvas, txbx, r, r.MidX, r.MidY);
            canvas.Restore();
        }
    }
}
