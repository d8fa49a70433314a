using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Packaging;
using PelbeTec.Server.Core.Persistence;

namespace PelbeTec.Server.Core.Library;

/// <summary>
/// The test library: tests kept in app.db (<c>lib_test</c>, made by <see cref="LibraryRepository"/>)
/// as whole JSON blocks, with their pictures in their own asset scope under <see cref="LibRoot"/>.
/// </summary>
public sealed partial class LibraryTestStore
{
    private readonly string _cs;

    /// <summary>The library's folder; a test's pictures are under <c>assets/&lt;scope&gt;/</c> here.</summary>
    public string LibRoot { get; }

    public LibraryTestStore(string appDbPath)
    {
        _cs = new SqliteConnectionStringBuilder { DataSource = appDbPath, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false }.ToString();
        LibRoot = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(appDbPath))!, "library");
    }

    private async Task<SqliteConnection> OpenAsync()
    {
        var c = new SqliteConnection(_cs);
        await c.OpenAsync();
        return c;
    }

    /// <summary>Tests whose name or subject label contains <paramref name="search"/> (any case), newest first.</summary>
    public async Task<IReadOnlyList<LibTestInfo>> ListAsync(string? search = null)
    {
        await using var c = await OpenAsync();
        var rows = await c.QueryAsync(
            "SELECT id,name,subject_label,question_count,max_score,created_utc FROM lib_test ORDER BY created_utc DESC, id DESC;");
        var list = rows.Select(r => new LibTestInfo((int)(long)r.id, (string)r.name, (string?)r.subject_label,
            (int)(long)r.question_count, (double)r.max_score,
            DateTime.Parse((string)r.created_utc, null, System.Globalization.DateTimeStyles.RoundtripKind)));
        var s = search?.Trim();
        if (!string.IsNullOrEmpty(s))
            list = list.Where(t => t.Name.Contains(s, StringComparison.OrdinalIgnoreCase)
                                   || (t.SubjectLabel ?? "").Contains(s, StringComparison.OrdinalIgnoreCase));
        return list.ToList();
    }

    public async Task<ImportTest?> LoadAsync(int id)
    {
        await using var c = await OpenAsync();
        var json = await c.ExecuteScalarAsync<string?>("SELECT content_json FROM lib_test WHERE id=@id;", new { id });
        return json is null ? null : JsonSerializer.Deserialize<ImportTest>(json);
    }

    public async Task UpdateInfoAsync(int id, string name, string? subjectLabel)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("UPDATE lib_test SET name=@name, subject_label=@subjectLabel WHERE id=@id;", new { id, name, subjectLabel });
    }

    /// <summary>Removes the test and its pictures.</summary>
    public async Task DeleteAsync(int id)
    {
        var test = await LoadAsync(id);
        await using var c = await OpenAsync();
        await c.ExecuteAsync("DELETE FROM lib_test WHERE id=@id;", new { id });
        if (test is not null) DiscardParsed(test);
    }

    /// <summary>Stores a parsed test (its pictures already in its scope) and returns its id.</summary>
    public async Task<int> SaveParsedAsync(ImportTest test, string name, string? subjectLabel, string testName, DateTime createdUtc)
    {
        test.Name = testName;
        static int Count(IEnumerable<ImportQuestion> qs) => qs.Sum(q => 1 + Count(q.InverseParent));
        await using var c = await OpenAsync();
        return await c.ExecuteScalarAsync<int>(
            "INSERT INTO lib_test(name,subject_label,question_count,max_score,created_utc,content_json) VALUES(@name,@subjectLabel,@count,@max,@created,@json); SELECT last_insert_rowid();",
            new { name, subjectLabel, count = Count(test.Questions), max = test.Questions.Sum(q => (double)q.Score),
                  created = createdUtc.ToUniversalTime().ToString("o"), json = JsonSerializer.Serialize(test) });
    }

    /// <summary>Deletes the pictures of a parsed test that will not be kept.</summary>
    public void DiscardParsed(ImportTest test)
    {
        if (string.IsNullOrEmpty(test.AssetScope)) return;
        var dir = TestAssetScope.DirOf(LibRoot, test.AssetScope);
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }

    /// <summary>Reads a Word test into a new asset scope of the library.</summary>
    public async Task<ImportTest> ParseWordAsync(string path)
    {
        var scope = TestAssetScope.New();
        var test = await new WordImport.WordImportService().ParseAsync(path, LibRoot, scope);
        test.AssetScope = scope;
        return test;
    }

    /// <summary>Reads a QTI file (zip or xml) into a new asset scope of the library.</summary>
    public Task<QtiImportResult> ParseQtiAsync(string path) => Task.Run(() =>
    {
        var scope = TestAssetScope.New();
        var r = QtiConverter.Convert(path, TestAssetScope.DirOf(LibRoot, scope), TestAssetScope.PrefixOf(scope));
        r.Test.AssetScope = scope;
        return r;
    });

    /// <summary>Reads a .tpk file into a new asset scope of the library.</summary>
    public Task<QtiImportResult> ParseTpkAsync(string path, string? password)
        => Task.Run(() => TestPackage.Import(path, password, LibRoot));

    /// <summary>Writes the test as a .tpk file; false when it is no longer in the library.</summary>
    public async Task<bool> ExportTpkAsync(int id, string outPath, string? password)
    {
        var test = await LoadAsync(id);
        if (test is null) return false;
        await TestPackage.ExportAsync(test, LibRoot, outPath, password);
        return true;
    }
}
