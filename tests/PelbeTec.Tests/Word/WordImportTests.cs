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

namespace PelbeTec.Tests.Word;

public sealed class WordImportTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("word-import-").FullName;
    readonly WordImportService _service = new();

    public void Dispose() => Directory.Delete(_dir, true);

    // ---- building small Word files ----
    string Docx(string name, Action<MainDocumentPart, Body> fill)
    {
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
    static Run R(string text, bool underline = false) => underline
        ? new Run(new RunProperties(new Underline { Val = UnderlineValues.Single }), new Text(text) { Space = SpaceProcessingModeValues.Preserve })
        : new Run(new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    static TableRow Row(params string[] cells) => new(cells.Select(c =>
        new TableCell(c.Split('\n').Select(line => P(line)))));

    static Drawing Picture(string relId, long cx, long cy) => new(new DW.Inline(
        new DW.Extent { Cx = cx, Cy = cy },
        new DW.DocProperties { Id = 1U, Name = "picture" },
        new A.Graphic(new A.GraphicData(new PIC.Picture(
            new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "p" }, new PIC.NonVisualPictureDrawingProperties()),
            new PIC.BlipFill(new A.Blip { Embed = relId }, new A.Stretch(new A.FillRectangle())),
            new PIC.ShapeProperties())) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" })));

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
        Assert.Equal(new[] { 0f, 1f, 0f, 0f }, q1.Answers.Select(a => a.Score));

        Assert.Equal(new[] { "1", "2", "3", "9" }, q2.Answers.Select(a => a.HtmlContent));
        Assert.True(q2.Answers[1].IsCorrected);
        Assert.Equal(1, q2.Answers.Count(a => a.IsCorrected));

        Assert.Equal((sbyte)QuestionType.YesNo, q3.QuestionType);
        Assert.Equal(new[] { true, false, true, false }, q3.Answers.Select(a => a.IsCorrected));
        Assert.Equal("0.1 0.25 0.5 1", t.Parts[1].Score);

        Assert.Equal((sbyte)QuestionType.FillText, q4.QuestionType);
        Assert.Equal("12", Assert.Single(q4.Answers).HtmlContent);

        Assert.Equal((sbyte)QuestionType.Essay, q5.QuestionType);
        Assert.Equal("Tính biệt thức.", q5.Note);
        Assert.Equal(new[] { "1", "1", "2", "3", "4" }, t.Questions.Select(q => q.QuestionGroup));
    }

    [Fact]
    public async Task Table_form_test_imports_questions_options_keys_and_scores()
    {
        var docx = Docx("table.docx", (_, b) => b.Append(new Table(
            Row("STT", "Mã", "Nội dung", "Đáp án", "Loại", "Cố định"),
            Row("", "", "Phần 1: Trắc nghiệm", "", "GR", ""),
            Row("1", "Q1", "Thủ đô của Việt Nam là?\nA. Huế\nB. Hà Nội\nC. Đà Nẵng\n#D. Tất cả đều sai", "B", "", ""),
            Row("2", "Q2", "Số nguyên tố?\nA. 2\nB. 4\nC. 3\nD. 9", "A, C", "", ""),
            Row("3", "Q3", "Cho hàm số y = 2x + 1.\na) Đồng biến.\nb) Qua gốc tọa độ.", "ĐS", "DS", ""),
            Row("4", "Q4", "Tính 3 × 4.", "12", "DT", ""),
            Row("5", "Q5", "Trình bày cách giải.\nA. Tính biệt thức\nB. Kết luận nghiệm", "A: 0.5; B: 1.5", "TL", ""))));

        var t = await Import(docx);

        var part = Assert.Single(t.Parts);
        Assert.Equal("Phần 1: Trắc nghiệm", part.Html);
        Assert.Equal(5, t.Questions.Count);
        var (q1, q2, q3, q4, q5) = (t.Questions[0], t.Questions[1], t.Questions[2], t.Questions[3], t.Questions[4]);
        Assert.Equal("Q1", q1.Code);
        Assert.Equal((sbyte)QuestionType.SingleChoice, q1.QuestionType);
        Assert.Equal("Thủ đô của Việt Nam là?", q1.HtmlContent);
        Assert.Equal(new[] { false, true, false, false }, q1.Answers.Select(a => a.IsCorrected));
        Assert.True(q1.Answers[3].IsFixed);
        Assert.Equal((sbyte)QuestionType.MultipleChoices, q2.QuestionType);
        Assert.Equal(new[] { true, false, true, false }, q2.Answers.Select(a => a.IsCorrected));
        Assert.Equal((sbyte)QuestionType.YesNo, q3.QuestionType);
        Assert.Equal(new[] { "Đồng biến.", "Qua gốc tọa độ." }, q3.Answers.Select(a => a.HtmlContent));
        Assert.Equal(new[] { true, false }, q3.Answers.Select(a => a.IsCorrected));
        Assert.Equal("0.1 0.25 0.5 1", part.Score);
        Assert.Equal((sbyte)QuestionType.FillText, q4.QuestionType);
        Assert.Equal("12", Assert.Single(q4.Answers).HtmlContent);
        Assert.Equal((sbyte)QuestionType.Essay, q5.QuestionType);
        Assert.Equal(new[] { 0.5f, 1.5f }, q5.Answers.Select(a => a.Score));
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
        Assert.Equal(5, await _service.ConvertToTableAsync(FreeFormTest(), table, TestContext.Current.CancellationToken));
        using (var doc = WordprocessingDocument.Open(table, false))
            Assert.Equal(6, doc.MainDocumentPart!.Document!.Body!.Elements<Table>().Single().Elements<TableRow>().First().Elements<TableCell>().Count());
        AssertFreeFormTest(await Import(table));
    }

    [Fact]
    public async Task Embedded_picture_is_written_to_the_asset_folder()
    {
        byte[] png;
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
        Rec(43, w / 4, h / 4, w * 3 / 4, h * 3 / 4);
        Rec(14, 0, 16, 20);
        return ms.ToArray();
    }

    [Fact]
    public async Task Emf_picture_is_drawn_to_a_png_of_its_bounds()
    {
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
        Assert.Equal(SKColors.White, bmp.GetPixel(2, 2));
    }
}
