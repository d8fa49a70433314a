/*
 * Exercises three import paths against temporary files: ExamPackage export and import of a seeded
 * exam database with and without a password, parsing a QTI 2.1 zip into the library store, and the
 * library's save, search, .tpk export, reimport and delete. QtiZip and StoreAsync build fresh
 * fixtures in their own temporary folders on each call, so the tests share no files. The fixed
 * byte array serves as picture content that must come back byte for byte after each round trip.
 */
using System.IO.Compression;
using System.Text;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Packaging;
using PelbeTec.Server.Core.Persistence;
using Xunit;

namespace PelbeTec.Tests.ServerCore;

public class PackageTests
{
    private static readonly byte[] Png = [137, 80, 78, 71, 1, 2, 3];

    /// <summary>A QTI 2.1 zip with one single-choice item whose prompt shows a picture.</summary>
    private static string QtiZip()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("pt-qti").FullName, "test.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The writer sits in its own using block so the entry stream is closed before the next
        // CreateEntry; a ZipArchive in Create mode cannot have two entries open at once.
        using (var w = new StreamWriter(zip.CreateEntry("items/q1.xml").Open(), Encoding.UTF8))
            w.Write("""
<assessmentItem xmlns="http://www.imsglobal.org/xsd/imsqti_v2p1" identifier="Q1" title="Capital">
  <responseDeclaration identifier="RESPONSE" cardinality="single" baseType="identifier">
    <correctResponse><value>B</value></correctResponse>
  </responseDeclaration>
  <itemBody>
    <choiceInteraction responseIdentifier="RESPONSE" maxChoices="1">
      <prompt>Which is the capital? <img src="pic.png"/></prompt>
      <simpleChoice identifier="A">Hue</simpleChoice>
      <simpleChoice identifier="B">Ha Noi</simpleChoice>
    </choiceInteraction>
  </itemBody>
</assessmentItem>
""");
        // The picture lies next to the item, so the relative src in the prompt resolves to it.
        using (var s = zip.CreateEntry("items/pic.png").Open()) s.Write(Png);
        return path;
    }

    private static async Task<LibraryTestStore> StoreAsync()
    {
        var lib = new LibraryRepository(Path.Combine(Directory.CreateTempSubdirectory("pt-lib").FullName, "app.db"));
        await lib.InitializeAsync();
        return new LibraryTestStore(lib.DbPath);
    }

    [Fact]
    public async Task An_exam_package_round_trips_with_and_without_a_password()
    {
        string db;
        // Only the path is kept; the seeding repository is disposed before export so the database
        // file is no longer held open.
        using (var repo = await ExamRepositoryTests.SeededAsync()) db = repo.DbPath;
        // An assets folder beside the database travels in the package and is compared byte for
        // byte after import.
        var assets = Directory.CreateDirectory(Path.Combine(Path.GetDirectoryName(db)!, "assets"));
        File.WriteAllBytes(Path.Combine(assets.FullName, "a.png"), Png);
        var outDir = Directory.CreateTempSubdirectory("pt-pkg").FullName;

        foreach (var pw in new[] { null, "s3cret" })
        {
            // With pw null the names are exam.pkg and import, with the password exams3cret.pkg and
            // imports3cret, so the two passes do not collide.
            var pkg = Path.Combine(outDir, $"exam{pw}.pkg");
            await ExamPackage.ExportAsync(db, pkg, pw);
            var target = Path.Combine(outDir, $"import{pw}", "exam.db");
            if (pw is not null)
            {
                // A protected package must be refused without a password with
                // InvalidDataException, and with the wrong password by any exception.
                await Assert.ThrowsAsync<InvalidDataException>(() => ExamPackage.ImportAsync(pkg, target));
                await Assert.ThrowsAnyAsync<Exception>(() => ExamPackage.ImportAsync(pkg, target, "wrong"));
            }

            var (_, subjects, candidates) = await ExamPackage.ImportAsync(pkg, target, pw);
            Assert.Equal((2, 40), (subjects, candidates));
            using var back = new ExamRepository(target);
            await back.InitializeAsync();
            var cat = await back.LoadCatalogAsync();
            // The correct-answer flags of question 3 survive the round trip: answers 6 and 8.
            Assert.Equal([6, 8], cat.Questions[3].Answers.Where(a => a.IsCorrected).Select(a => a.Id));
            Assert.Equal("HS001", cat.CandidatesBySbd["SV0001"].StudentCode);
            Assert.Equal(Png, File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(target)!, "assets", "a.png")));
        }
    }

    [Fact]
    public async Task A_small_qti_file_imports_with_its_picture()
    {
        var store = await StoreAsync();
        var r = await store.ParseQtiAsync(QtiZip());

        var q = Assert.Single(r.Test.Questions);
        Assert.Equal((1, "Q1"), (q.QuestionType, q.Code));
        Assert.Equal([false, true], q.Answers.Select(a => a.IsCorrected));
        // Imported pictures go under assets/<scope>/ and the question HTML is rewritten to point
        // there; the file itself lands under the store's LibRoot.
        var prefix = "assets/" + r.Test.AssetScope + "/";
        Assert.Contains(prefix + "pic.png", q.HtmlContent);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(store.LibRoot, prefix, "pic.png")));
    }

    [Fact]
    public async Task The_library_saves_lists_exports_and_reimports_a_tpk()
    {
        var store = await StoreAsync();
        var parsed = (await store.ParseQtiAsync(QtiZip())).Test;
        var id = await store.SaveParsedAsync(parsed, "Địa lý 1", "Địa lý", "Địa lý 1", DateTime.UtcNow);

        // The search term in mixed case still matches the Vietnamese title, so matching ignores
        // case for these letters.
        var listed = Assert.Single(await store.ListAsync("đỊA"));
        Assert.Equal((id, 1, 1d), (listed.Id, listed.QuestionCount, listed.MaxScore));
        Assert.Empty(await store.ListAsync("history"));

        var tpk = Path.Combine(Directory.CreateTempSubdirectory("pt-tpk").FullName, "t.tpk");
        Assert.True(await store.ExportTpkAsync(id, tpk, "pw"));
        var wrong = await Assert.ThrowsAsync<InvalidDataException>(() => store.ParseTpkAsync(tpk, "bad"));
        Assert.Equal(PelbeTec.Shared.Loc.T("core.wrong_password"), wrong.Message);
        var back = (await store.ParseTpkAsync(tpk, "pw")).Test;

        // Reimporting gets a new asset scope, so the copy never writes into the folder of the test
        // saved above.
        Assert.NotEqual(parsed.AssetScope, back.AssetScope);
        var html = back.Questions[0].HtmlContent;
        Assert.Contains("assets/" + back.AssetScope + "/pic.png", html);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(store.LibRoot, "assets", back.AssetScope, "pic.png")));

        // Deleting removes the saved row and its asset folder; the reimported test was only
        // parsed, never saved, so the list ends empty.
        await store.DeleteAsync(id);
        Assert.Empty(await store.ListAsync());
        Assert.False(Directory.Exists(Path.Combine(store.LibRoot, "assets", parsed.AssetScope)));
    }
}
