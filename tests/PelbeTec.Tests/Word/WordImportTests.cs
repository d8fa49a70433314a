/*
 * Builds small Word files with the Open XML SDK and imports them through
 * WordImportService.ParseAsync, using the test's temporary folder as the output root. It then
 * checks the parts, questions, keys, scores and written images of the resulting ImportTest. xUnit
 * creates a new instance for every test, so each test gets its own folder, which Dispose deletes
 * afterwards. Docx, P, R, Row and Picture assemble document content, while Emf, Wmf and Ole build
 * metafiles and OLE objects byte by byte. The image sizes asserted later follow from the EMU,
 * point and metafile units chosen here.
 */
using System.Buffers.Binary;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.WordImport;
using PelbeTec.Shared.Exam;
using SkiaSharp;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using V = DocumentFormat.OpenXml.Vml;
using OV = DocumentFormat.OpenXml.Vml.Office;

namespace PelbeTec.Tests.Word;

public sealed class WordImportTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("word-import-").FullName;
    readonly WordImportService _service = new();

    public void Dispose() => Directory.Delete(_dir, true);

    // ---- building small Word files ----
    string Docx(string name, Action<MainDocumentPart, Body> fill)
    {
        // The fill callback receives the main part, for adding image, object or numbering parts,
        // and the body. Save runs before the document is disposed, so the returned file is
        // complete.
        var path = Path.Combine(_dir, name);
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        main.Document = new Document(new Body());
        fill(main, main.Document.Body!);
        main.Document.Save();
        return path;
    }

    static Paragraph P(params OpenXmlElement[] runs) => new(runs);
    static Paragraph P(string text) => new(R(text));
    /// <summary>
    /// Preserve keeps edge spaces such as the leading one in " Hà Nội", which an XML reader may
    /// otherwise drop. The underlined form marks a key option, as with "B." in FreeFormTest.
    /// </summary>
    static Run R(string text, bool underline = false) => underline
        ? new Run(new RunProperties(new Underline { Val = UnderlineValues.Single }), new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        : new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// Each cell's text is split on newlines into one paragraph per line, so a question and its
    /// options sit on separate lines of one cell.
    /// </summary>
    static TableRow Row(params string[] cells) => new(cells.Select(c =>
        new TableCell(c.Split('\n').Select(line => P(line)))));

    /// <summary>
    /// Extents are given in EMUs: 914400 per inch, which is 9525 per pixel at 96 dpi, so 952500 by
    /// 476250 becomes 100 by 50.
    /// </summary>
    static Drawing Picture(string relId, long cx, long cy) => new(new DW.Inline(
        new DW.Extent { Cx = cx, Cy = cy },
        new DW.DocProperties { Id = 1U, Name = "picture" },
        new A.Graphic(new A.GraphicData(new PIC.Picture(
            new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "p" }, new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(new A.Blip { Embed = relId }, new A.Stretch(new A.FillRectangle())),
            new PIC.ShapeProperties())) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));

    /// <summary>
    /// Written images land under _dir/assets, where the tests read them back.
    /// </summary>
    Task<ImportTest> Import(string docx) => _service.ParseAsync(docx, _dir, null, TestContext.Current.CancellationToken);

    /// <summary>A free-form test: choice (underlined key, answer line, fixed option), true/false, short answer, essay.</summary>
    string FreeFormTest() => Docx("free.docx", (_, b) => b.Append(
        P("PHẦN I. Câu trắc nghiệm nhiều phương án lựa chọn"),
        P("Câu 1. Thủ đô của Việt Nam là?"),
        P("A. Huế"), P(R("B.", true), R(" Hà Nội")), P("C. Đà Nẵng"), P("D. Tất cả đều sai"),
        P("Câu 2. Số nguyên tố chẵn là?"),
        P(R("A. 1"), new Run(new TabChar()), R("B. 2"), new Run(new TabChar()), R("C. 3"), new Run(new TabChar()), R("D. 9")),
        P("Đáp án: B"),
        P("PHẦN II. Câu trắc nghiệm đúng sai"),
        P("Câu 3. Cho hàm số y = 2x + 1."),
        P("a) Hàm số đồng biến."), P("b) Đồ thị đi qua gốc tọa độ."), P("c) y(1) = 3."), P("d) Hàm số không xác định tại 0."),
        P("Đáp án: ĐSĐS"),
        P("PHẦN III. Câu trắc nghiệm trả lời ngắn"),
        P("Câu 4. Tính 3 × 4."),
        P("Đáp án: 12"),
        P("PHẦN IV. Tự luận"),
        P("Câu 5. Trình bày cách giải phương trình bậc hai."),
        P("Lời giải: Tính biệt thức."),
        new SectionProperties()));

    /// <summary>
    /// Both the direct import and the round trip through ConvertToTableAsync use this check, so the
    /// two paths must give identical results.
    /// </summary>
    static void AssertFreeFormTest(ImportTest t)
    {
        Assert.Equal(4, t.Parts.Count);
        Assert.Equal(5, t.Questions.Count);
        var (q1, q2, q3, q4, q5) = (t.Questions[0], t.Questions[1], t.Questions[2], t.Questions[3], t.Questions[4]);

        Assert.Equal((sbyte)QuestionType.SingleChoice, q1.QuestionType);
        Assert.Equal("Thủ đô của Việt Nam là?", q1.HtmlContent);
        Assert.Equal(new[] { "Huế", "Hà Nội", "Đà Nẵng", "Tất cả đều sai" }, q1.Answers.Select(a => a.HtmlContent));
        Assert.Equal(new[] { false, true, false, false }, q1.Answers.Select(a => a.IsCorrected));
        Assert.Equal(new[] { false, false, false, true }, q1.Answers.Select(a => a.IsFixed));
        // The right option scores 1 and the others score 0.
        Assert.Equal(new[] { 0f, 1f, 0f, 0f }, q1.Answers.Select(a => a.Score));

        // Options separated by tab runs on one line split into four answers, and the key comes
        // from the "Đáp án: B" line instead of an underline.
        Assert.Equal(new[] { "1", "2", "3", "9" }, q2.Answers.Select(a => a.HtmlContent));
        Assert.True(q2.Answers[1].IsCorrected);
        Assert.Equal(1, q2.Answers.Count(a => a.IsCorrected));

        Assert.Equal((sbyte)QuestionType.YesNo, q3.QuestionType);
        // The "ĐSĐS" line maps letter by letter onto statements a) to d).
        Assert.Equal(new[] { true, false, true, false }, q3.Answers.Select(a => a.IsCorrected));
        // The score string lands on the second part, the one holding the true/false question.
        Assert.Equal("0.1 0.25 0.5 1", t.Parts[1].Score);

        Assert.Equal((sbyte)QuestionType.FillText, q4.QuestionType);
        Assert.Equal("12", Assert.Single(q4.Answers).HtmlContent);

        Assert.Equal((sbyte)QuestionType.Essay, q5.QuestionType);
        Assert.Equal("Tính biệt thức.", q5.Note);
        // Question groups are the part numbers as text, so questions 1 and 2 both belong to part
        // 1.
        Assert.Equal(new[] { "1", "1", "2", "3", "4" }, t.Questions.Select(q => q.QuestionGroup));
    }

    [Fact]
    public async Task Table_form_test_imports_questions_options_keys_and_scores()
    {
        // The header row comes first. A row with only content and type GR becomes a part, and a
        // "#" before an option marks it fixed. The last row nests a two-row table inside its
        // content cell.
        var docx = Docx("table.docx", (_, b) => b.Append(new Table(
            Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Cố định"),
            Row("", "", "Phần 1: Trắc nghiệm", "", "GR", ""),
            Row("1", "Q1", "Thủ đô của Việt Nam là?\nA. Huế\nB. Hà Nội\nC. Đà Nẵng\n#D. Tất cả đều sai", "B", "", ""),
            Row("2", "Q2", "Số nguyên tố?\nA. 2\nB. 4\nC. 3\nD. 9", "A, C", "", ""),
            Row("3", "Q3", "Cho hàm số y = 2x + 1.\na) Đồng biến.\nb) Qua gốc tọa độ.", "ĐS", "DS", ""),
            Row("4", "Q4", "Tính 3 × 4.", "12", "DT", ""),
            Row("5", "Q5", "Trình bày cách giải.\nA. Tính biệt thức\nB. Kết luận nghiệm", "A: 0.5; B: 1.5", "TL", ""),
            new TableRow(new TableCell(P("6")), new TableCell(P("Q6")),
                new TableCell(P("Nối nước với thủ đô."), new Table(Row("M1", "Pháp", "Paris"), Row("M2", "Nhật", "Tokyo")), P("")),
                new TableCell(P("")), new TableCell(P("MC")), new TableCell(P(""))))));

        var t = await Import(docx);

        var part = Assert.Single(t.Parts);
        Assert.Equal("Phần 1: Trắc nghiệm", part.Html);
        Assert.Equal(6, t.Questions.Count);
        var (q1, q2, q3, q4, q5) = (t.Questions[0], t.Questions[1], t.Questions[2], t.Questions[3], t.Questions[4]);
        Assert.Equal("Q1", q1.Code);
        Assert.Equal((sbyte)QuestionType.SingleChoice, q1.QuestionType);
        Assert.Equal("Thủ đô của Việt Nam là?", q1.HtmlContent);
        Assert.Equal(new[] { false, true, false, false }, q1.Answers.Select(a => a.IsCorrected));
        Assert.True(q1.Answers[3].IsFixed);
        Assert.Equal((sbyte)QuestionType.MultipleChoices, q2.QuestionType);
        // With the key "A, C", Q2 comes out as multiple choice, with its first and third options
        // correct.
        Assert.Equal(new[] { true, false, true, false }, q2.Answers.Select(a => a.IsCorrected));
        Assert.Equal((sbyte)QuestionType.YesNo, q3.QuestionType);
        Assert.Equal(new[] { "Đồng biến.", "Qua gốc tọa độ." }, q3.Answers.Select(a => a.HtmlContent));
        Assert.Equal(new[] { true, false }, q3.Answers.Select(a => a.IsCorrected));
        // This is the same score string as in the free form, here held on the single part.
        Assert.Equal("0.1 0.25 0.5 1", part.Score);
        Assert.Equal((sbyte)QuestionType.FillText, q4.QuestionType);
        Assert.Equal("12", Assert.Single(q4.Answers).HtmlContent);
        Assert.Equal((sbyte)QuestionType.Essay, q5.QuestionType);
        // The per-option scores come from the essay's key "A: 0.5; B: 1.5".
        Assert.Equal(new[] { 0.5f, 1.5f }, q5.Answers.Select(a => a.Score));
        var q6 = t.Questions[5];
        Assert.Equal((sbyte)QuestionType.Matching, q6.QuestionType);
        // The rows of the nested table become child questions. The second child's options are the
        // third-column values in row order, and Tokyo, its own row's value, is the correct one.
        Assert.Equal(new[] { "M1", "M2" }, q6.InverseParent.Select(c => c.Code));
        Assert.Equal(new[] { "Paris", "Tokyo" }, q6.InverseParent[1].Answers.Select(a => a.HtmlContent));
        Assert.Equal(new[] { false, true }, q6.InverseParent[1].Answers.Select(a => a.IsCorrected));
    }

    [Fact]
    public async Task The_server_apps_template_imports_one_question_of_each_kind()
    {
        // The template file sits under Templates in the test output folder.
        var t = await Import(Path.Combine(AppContext.BaseDirectory, "Templates", "Cac_mau_cau_hoi_vi_du.docx"));

        Assert.Equal(5, t.Parts.Count);
        Assert.Equal(
            new[] { QuestionType.SingleChoice, QuestionType.MultipleChoices, QuestionType.YesNo, QuestionType.FillText, QuestionType.Essay,
                    QuestionType.Essay, QuestionType.Essay, QuestionType.MultipleChoices, QuestionType.Matching, QuestionType.Paragraph },
            t.Questions.Select(q => (QuestionType)(byte)q.QuestionType));
        Assert.Equal(new[] { 0, 0, 0, 0, 0, 5, 2, 7, 6, 0 }, t.Questions.Select(q => (int)q.DisplayType));
        Assert.Equal(new[] { true, false, true, false }, t.Questions[2].Answers.Select(a => a.IsCorrected));
        // The matching question holds three children, and the passage holds one single-choice
        // child and one fill-text child.
        Assert.Equal(3, t.Questions[8].InverseParent.Count);
        Assert.Equal(new[] { QuestionType.SingleChoice, QuestionType.FillText }, t.Questions[9].InverseParent.Select(q => (QuestionType)(byte)q.QuestionType));
    }

    [Fact]
    public async Task Free_form_passage_holds_its_questions_until_it_closes()
    {
        // "<pr>" opens a passage and "</pr>" closes it. Câu 3 comes after the close and stays top
        // level, which gives two questions in all.
        var docx = Docx("passage.docx", (_, b) => b.Append(
            P("<pr>Đọc đoạn văn sau."), P("Hà Nội là thủ đô của Việt Nam."),
            P("Câu 1. Thủ đô của Việt Nam là?"), P("A. Hà Nội    B. Huế"), P("Đáp án: A"),
            P("Câu 2. Hà Nội ở miền nào?"), P("A. Nam    B. Bắc"), P("Đáp án: B"),
            P("</pr>"),
            P("Câu 3. Tính 2 + 2."), P("Đáp án: 4")));

        var t = await Import(docx);

        Assert.Equal(2, t.Questions.Count);
        var passage = t.Questions[0];
        Assert.Equal((sbyte)QuestionType.Paragraph, passage.QuestionType);
        // The passage's paragraphs are joined with <br>.
        Assert.Equal("Đọc đoạn văn sau.<br>Hà Nội là thủ đô của Việt Nam.", passage.HtmlContent);
        Assert.Equal(new[] { "Thủ đô của Việt Nam là?", "Hà Nội ở miền nào?" }, passage.InverseParent.Select(c => c.HtmlContent));
        // This is the index of the correct option: 0 for key A and 1 for key B.
        Assert.Equal(new[] { 0, 1 }, passage.InverseParent.Select(c => c.Answers.FindIndex(a => a.IsCorrected)));
        // Câu 3 has a key but no options, and it imports as fill text.
        Assert.Equal((sbyte)QuestionType.FillText, t.Questions[1].QuestionType);
    }

    [Fact]
    public async Task Free_form_test_imports_parts_questions_and_keys()
    {
        AssertFreeFormTest(await Import(FreeFormTest()));
    }

    [Fact]
    public async Task Free_form_test_converts_to_a_table_docx_that_imports_the_same()
    {
        var table = Path.Combine(_dir, "as-table.docx");
        // The conversion returns 5, one per question. It writes a single table whose first row has
        // six cells, the six columns of the table form.
        Assert.Equal(5, await _service.ConvertToTableAsync(FreeFormTest(), table, TestContext.Current.CancellationToken));
        using (var doc = WordprocessingDocument.Open(table, false))
            Assert.Equal(6, doc.MainDocumentPart!.Document!.Body!.Elements<Table>().Single().Elements<TableRow>().First().Elements<TableCell>().Count());
        AssertFreeFormTest(await Import(table));
    }

    [Fact]
    public async Task Embedded_picture_is_written_to_the_asset_folder()
    {
        byte[] png;
        // This is a 4 by 2 red PNG. The img size of 100 by 50 comes from the drawing extent rather
        // than the bitmap, and the file must be written byte for byte.
        using (var bmp = new SKBitmap(4, 2)) { bmp.Erase(SKColors.Red); png = bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray(); }
        var docx = Docx("picture.docx", (main, b) =>
        {
            var part = main.AddImagePart(ImagePartType.Png);
            part.FeedData(new MemoryStream(png));
            b.Append(P(R("Câu 1. Hình bên có màu gì? "), new Run(Picture(main.GetIdOfPart(part), 952500, 476250))),
                P("A. Đỏ"), P("B. Xanh"), P("Đáp án: A"));
        });

        var q = Assert.Single((await Import(docx)).Questions);

        Assert.Equal("Hình bên có màu gì? <img src=\"assets/img1.png\" width=\"100\" height=\"50\">", q.HtmlContent);
        Assert.Equal(png, File.ReadAllBytes(Path.Combine(_dir, "assets", "img1.png")));
    }

    [Fact]
    public async Task Word_equation_fraction_becomes_MathML()
    {
        var docx = Docx("omml.docx", (_, b) => b.Append(
            P(R("Câu 1. Tính "), new M.OfficeMath(new M.Fraction(
                new M.Numerator(new M.Run(new M.Text("1"))), new M.Denominator(new M.Run(new M.Text("2x")))))),
            P("Đáp án: 0,5")));

        var q = Assert.Single((await Import(docx)).Questions);

        Assert.Equal("Tính <math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mfrac><mrow><mn>1</mn></mrow>"
            + "<mrow><mn>2</mn><mi>x</mi></mrow></mfrac></math>", q.HtmlContent);
    }

    /// <summary>EMF records: header with bounds, stock black brush selected, a rectangle, end of file.</summary>
    static byte[] Emf(int w, int h)
    {
        // Rec writes the type, then the record's byte size (8 plus 4 per value, so 24 for the
        // rectangle), then each value little-endian.
        var ms = new MemoryStream();
        void Rec(int type, params int[] data)
        {
            var b = new byte[8 + data.Length * 4];
            BinaryPrimitives.WriteInt32LittleEndian(b, type);
            BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(4), b.Length);
            for (int i = 0; i < data.Length; i++) BinaryPrimitives.WriteInt32LittleEndian(b.AsSpan(8 + i * 4), data[i]);
            ms.Write(b);
        }
        // bounds, frame, " EMF", version, size, records, handles, reserved, description, palette, device, mm
        Rec(1, 0, 0, w, h, 0, 0, w * 26, h * 26, 0x464D4520, 0x10000, 0, 4, 1, 0, 0, 0, 0, 1024, 768, 320, 240);
        Rec(37, unchecked((int)0x80000004));
        // For 40 by 20 the rectangle spans 10,5 to 30,15, so pixel 20,10 falls inside it and pixel
        // 2,2 outside.
        Rec(43, w / 4, h / 4, w * 3 / 4, h * 3 / 4);
        Rec(14, 0, 16, 20);
        return ms.ToArray();
    }

    [Fact]
    public async Task Emf_picture_is_drawn_to_a_png_of_its_bounds()
    {
        // 381000 by 190500 EMUs is 40 by 20 pixels, the same as the EMF bounds, and the PNG is
        // drawn at that size.
        var docx = Docx("emf.docx", (main, b) =>
        {
            var part = main.AddImagePart(ImagePartType.Emf);
            part.FeedData(new MemoryStream(Emf(40, 20)));
            b.Append(P(R("Câu 1. Hình vẽ: "), new Run(Picture(main.GetIdOfPart(part), 381000, 190500))), P("Đáp án: 1"));
        });

        var q = Assert.Single((await Import(docx)).Questions);

        Assert.Contains("<img src=\"assets/img1.png\" width=\"40\" height=\"20\">", q.HtmlContent);
        using var bmp = SKBitmap.Decode(Path.Combine(_dir, "assets", "img1.png"));
        Assert.Equal((40, 20), (bmp.Width, bmp.Height));
        Assert.Equal(SKColors.Black, bmp.GetPixel(20, 10));
        // Pixel 2,2 lies outside the rectangle and must stay white.
        Assert.Equal(SKColors.White, bmp.GetPixel(2, 2));
    }

    /// <summary>A placeable WMF (1440 units an inch, 1 x 0.5 inch) of the given records (function, 16-bit parameters or raw bytes).</summary>
    static byte[] Wmf(params (int fn, byte[] data)[] records)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        // The placeable header holds the key, a zero handle, bounds from 0,0 to 1440,720, and 1440
        // units per inch.
        w.Write(0x9AC6CDD7u); w.Write((short)0); w.Write((short)0); w.Write((short)0); w.Write((short)1440); w.Write((short)720);
        w.Write((short)1440); w.Write(0); w.Write((short)0);
        w.Write((short)1); w.Write((short)9); w.Write((short)0x300); w.Write(0); w.Write((short)1); w.Write(0); w.Write((short)0);
        // The appended pair (0, no data) ends the metafile with a three-word record.
        foreach (var (fn, data) in records.Append((0, Array.Empty<byte>())))
        {
            // Record sizes count 16-bit words, so odd-length data gets one zero byte. The 3 extra
            // words cover the 32-bit size and the function; for example, Words(0) holds two bytes
            // and gives size 4.
            var padded = data.Length % 2 == 0 ? data : data.Append((byte)0).ToArray();
            w.Write(3 + padded.Length / 2); w.Write((short)fn); w.Write(padded);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Each value keeps only its low 16 bits, in the byte order BitConverter uses on this machine.
    /// </summary>
    static byte[] Words(params int[] v) => v.SelectMany(x => BitConverter.GetBytes((short)x)).ToArray();

    static EmbeddedObject Ole(MainDocumentPart main, string progId, byte[] preview)
    {
        var obj = main.AddEmbeddedObjectPart("application/vnd.openxmlformats-officedocument.oleObject");
        obj.FeedData(new MemoryStream(new byte[64]));   // no readable OLE container: the preview must serve
        var pic = main.AddImagePart(ImagePartType.Wmf);
        pic.FeedData(new MemoryStream(preview));
        // The shape's Id matches the object's ShapeId, which ties the OLE object to its preview
        // image. 30pt by 15pt is 40 by 20 pixels at 96 dpi, the size the img tag shows later.
        return new EmbeddedObject(
            new V.Shape(new V.ImageData { RelationshipId = main.GetIdOfPart(pic) }) { Id = "s" + progId, Style = "width:30pt;height:15pt" },
            new OV.OleObject { ProgId = progId, Type = OV.OleValues.Embed, ShapeId = "s" + progId, ObjectId = "o" + progId, Id = main.GetIdOfPart(obj) });
    }

    [Fact]
    public async Task Ole_objects_give_MathType_MathML_or_their_drawn_WMF_preview()
    {
        // MTEF 5 "x+1" (line; variable x, symbol +, number 1), hidden in the preview as MathType's AppsMFCC comment.
        byte[] mtef = { 5, 1, 0, 7, 0, (byte)'D', (byte)'S', (byte)'M', (byte)'T', (byte)'7', 0, 0,
            1, 0, 2, 0, 0x83, (byte)'x', 0, 2, 0, 0x86, (byte)'+', 0, 2, 0, 0x88, (byte)'1', 0, 0, 0 };
        var app = System.Text.Encoding.ASCII.GetBytes("Design Science, Inc.\0");
        // Both length fields count the application name plus the MTEF bytes. The extractor skips
        // the 18-byte header, reads the data length at offset 14 and cuts after the name's zero
        // byte. It accepts the rest because it starts with 5 and contains the bytes of DSMT7.
        var payload = System.Text.Encoding.ASCII.GetBytes("AppsMFCC").Concat(Words(1))
            .Concat(BitConverter.GetBytes(app.Length + mtef.Length)).Concat(BitConverter.GetBytes(app.Length + mtef.Length)).Concat(app).Concat(mtef).ToArray();
        // The payload is the single record's data, placed after one word and the payload's byte
        // length.
        var equation = Wmf((0x0626, Words(15, payload.Length).Concat(payload).ToArray()));
        // A black brush and a rectangle over the middle half of the picture.
        var drawing = Wmf((0x02FC, Words(0, 0, 0, 0)), (0x012D, Words(0)), (0x041B, Words(540, 1080, 180, 360)));
        // The DSMT4 object gives MathML and the Paint object gives its drawn preview, so img1.png
        // is the only image file written.
        var docx = Docx("ole.docx", (main, b) => b.Append(
            P(R("Câu 1. Tính "), new Run(Ole(main, "Equation.DSMT4", equation)), R(" và xem "), new Run(Ole(main, "Paint.Picture", drawing))),
            P("Đáp án: 2")));

        var q = Assert.Single((await Import(docx)).Questions);

        Assert.Equal("Tính <math xmlns=\"http://www.w3.org/1998/Math/MathML\"><mrow><mi>x</mi><mo>+</mo><mn>1</mn></mrow></math>"
            + " và xem <img src=\"assets/img1.png\" width=\"40\" height=\"20\">", q.HtmlContent);
        using var bmp = SKBitmap.Decode(Path.Combine(_dir, "assets", "img1.png"));
        // The PNG size follows the metafile's 1 by 0.5 inch at 96 dpi, which is 96 by 48, while
        // the img tag keeps the shape's 40 by 20.
        Assert.Equal((96, 48), (bmp.Width, bmp.Height));
        Assert.Equal(SKColors.Black, bmp.GetPixel(48, 24));
        Assert.Equal(SKColors.White, bmp.GetPixel(2, 2));

        // Characters whose embellishment lists each hold the next one, 300 deep, pass the reader's nesting limit.
        var deep = new byte[] { 5, 1, 0, 7, 0, 0, 0 }.Concat(Enumerable.Repeat(new byte[] { 2, 1, 0x83, (byte)'x', 0 }, 300).SelectMany(r => r)).ToArray();
        // Assert.Throws requires the exact type Exception, so a derived exception type would fail
        // this check.
        Assert.Throws<Exception>(() => new WebSite.MtefReader(deep));
    }

    [Fact]
    public async Task Free_form_options_numbered_by_Word_start_again_under_each_question()
    {
        var docx = Docx("numbered.docx", (main, b) =>
        {
            // Level 0 prints "Câu %1." in decimal and level 1 prints "%2." in capital letters,
            // both under numbering instance 1.
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                new AbstractNum(
                    new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = NumberFormatValues.Decimal }, new LevelText { Val = "Câu %1." }) { LevelIndex = 0 },
                    new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = NumberFormatValues.UpperLetter }, new LevelText { Val = "%2." }) { LevelIndex = 1 })
                { AbstractNumberId = 0 },
                new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
            Paragraph N(string text, int level) => new(new ParagraphProperties(new NumberingProperties(
                new NumberingLevelReference { Val = level }, new NumberingId { Val = 1 })), R(text));
            // The options of both questions share level 1 of one list, and key B on the second
            // question must pick Bắc, its second option.
            b.Append(N("Thủ đô của Việt Nam là?", 0), N("Huế", 1), N("Hà Nội", 1), P("Đáp án: B"),
                N("Hà Nội ở miền nào?", 0), N("Nam", 1), N("Bắc", 1), P("Đáp án: B"));
        });

        var t = await Import(docx);

        Assert.All(t.Questions, q => Assert.Equal((sbyte)QuestionType.SingleChoice, q.QuestionType));
        Assert.Equal(new[] { "Nam", "Bắc" }, t.Questions[1].Answers.Select(a => a.HtmlContent));
        Assert.Equal(new[] { false, true }, t.Questions[1].Answers.Select(a => a.IsCorrected));
    }

    [Fact]
    public async Task Drawn_shape_is_rendered_to_a_png_at_twice_its_size()
    {
        const string ns = "xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\" "
            + "xmlns:wp=\"http://schemas.openxmlformats.org/drawingml/2006/wordprocessingDrawing\" "
            + "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" "
            + "xmlns:wps=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\"";
        // A preset arrow (drawn through the autoshape drawer) with a text box, one inch by half an inch.
        var shape = new Run { InnerXml = $"<w:drawing {ns}><wp:inline><wp:extent cx=\"914400\" cy=\"457200\"/><wp:docPr id=\"2\" name=\"s\"/>"
            + "<a:graphic><a:graphicData uri=\"http://schemas.microsoft.com/office/word/2010/wordprocessingShape\"><wps:wsp><wps:spPr>"
            + "<a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"914400\" cy=\"457200\"/></a:xfrm><a:prstGeom prst=\"rightArrow\"><a:avLst/></a:prstGeom>"
            + "<a:ln w=\"19050\"><a:solidFill><a:srgbClr val=\"000000\"/></a:solidFill></a:ln></wps:spPr>"
            + "<wps:txbx><w:txbxContent><w:p><w:r><w:t>x = 2</w:t></w:r></w:p></w:txbxContent></wps:txbx><wps:bodyPr/></wps:wsp>"
            + "</a:graphicData></a:graphic></wp:inline></w:drawing>" };
        // 914400 by 457200 EMUs is one inch by half an inch, or 96 by 48 pixels, which the img tag
        // keeps.
        var docx = Docx("shape.docx", (_, b) => b.Append(P(R("Câu 1. Hình: "), shape), P("Đáp án: 1")));

        var q = Assert.Single((await Import(docx)).Questions);

        Assert.Equal("Hình: <img src=\"assets/img1.png\" width=\"96\" height=\"48\">", q.HtmlContent);
        using var bmp = SKBitmap.Decode(Path.Combine(_dir, "assets", "img1.png"));
        // The PNG is rendered at twice that size, 192 by 96. Row 48 is its vertical middle, and at
        // least one pixel there must be painted.
        Assert.Equal((192, 96), (bmp.Width, bmp.Height));
        Assert.Contains(Enumerable.Range(0, 192), x => bmp.GetPixel(x, 48).Alpha > 0);
    }
}
