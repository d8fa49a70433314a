using PelbeTec.Server.Core.Content;
using PelbeTec.Server.Core.FormatImport;
using PelbeTec.Server.Core.Library;
using PelbeTec.Server.Core.Packaging;
using PelbeTec.Server.Core.Persistence;
using PelbeTec.Server.Core.WordImport;
using PelbeTec.Shared.Exam;

namespace PelbeTec.Server.Core;

/// <summary>A subject's question bank: importing tests, their variants, timing, slot links and the library.</summary>
public sealed partial class ExamServer
{
    /// <summary>The subject's root tests with their leaf-question count, points and number of variants.</summary>
    public IReadOnlyList<SubjectTestInfo> SubjectTests(int subjectId)
    {
        var cat = _catalog;
        if (cat is null) return [];
        return SubjectTestIds(subjectId).Where(IsRootTest).OrderBy(id => id)
            .Select(id => new SubjectTestInfo(id, cat.TestNames.GetValueOrDefault(id) ?? "", LeafCount(id),
                cat.QuestionsOf(id).Sum(q => q.Score), cat.TestParent.Count(p => p.Value == id)))
            .ToList();
    }

    private int LeafCount(int testId) => _catalog?.QuestionsOf(testId).Sum(_catalog.LeafCountOf) ?? 0;

    /// <summary>The (test, slot) links of the subject's tests.</summary>
    public IReadOnlyList<(int TestId, int SlotId)> TestSlotLinksOf(int subjectId)
    {
        var tests = SubjectTestIds(subjectId).ToHashSet();
        return _catalog?.TestSlotLinks.Where(l => tests.Contains(l.TestId)).ToList() ?? [];
    }

    public async Task SaveTestSlotsAsync(int subjectId, IReadOnlyList<(int TestId, int SlotId)> links)
    {
        if (_repo is null) return;
        await _repo.SaveTestSlotsAsync(subjectId, links);
        await ReloadAsync();
    }

    /// <summary>Reads a Word test, its pictures in a new asset scope of the exam.</summary>
    public async Task<ImportTest> ParseWordAsync(string path)
    {
        var scope = TestAssetScope.New();
        var test = await new WordImportService().ParseAsync(path, ExamDir, scope);
        test.AssetScope = scope;
        return test;
    }

    public Task<int> ConvertWordToTableAsync(string srcPath, string destPath)
        => new WordImportService().ConvertToTableAsync(srcPath, destPath);

    /// <summary>Reads a QTI file (zip or xml), its pictures in a new asset scope of the exam.</summary>
    public Task<QtiImportResult> ParseQtiAsync(string path) => Task.Run(() =>
    {
        var scope = TestAssetScope.New();
        var r = QtiConverter.Convert(path, TestAssetScope.DirOf(ExamDir, scope), TestAssetScope.PrefixOf(scope));
        r.Test.AssetScope = scope;
        return r;
    });

    public Task<QtiImportResult> ParseTpkAsync(string path, string? password)
        => Task.Run(() => TestPackage.Import(path, password, ExamDir));

    /// <summary>Adds a parsed test to the subject as a new root test; returns its id and leaf-question count.</summary>
    public async Task<(int TestId, int Count)> SaveImportedTestAsync(int subjectId, ImportTest test, string name)
    {
        if (_repo is null) return (0, 0);
        var id = await _repo.InsertTestAsync(subjectId, name, test.AssetScope, test.TimingScope, test.PartTimes, test.QuestionSec);
        await _repo.SaveTestContentAsync(id, test);
        await ReloadAsync();
        return (id, LeafCount(id));
    }

    /// <summary>Reads a Word test straight into the subject, named after its file.</summary>
    public async Task<(int TestId, int Count)> ImportSubjectTestFromWordAsync(int subjectId, string path)
        => await SaveImportedTestAsync(subjectId, await ParseWordAsync(path), Path.GetFileNameWithoutExtension(path));

    /// <summary>The test's questions as the candidates' machines receive them.</summary>
    public IReadOnlyList<QuestionDto> PreviewQuestions(int testId)
        => _catalog is { } cat ? cat.QuestionsOf(testId).Select(cat.ToDtoTree).ToList() : [];

    /// <summary>Each part's shared HTML, keyed by the id of the first question of its group.</summary>
    public IReadOnlyDictionary<int, string> PreviewGroupHtml(int testId)
    {
        var result = new Dictionary<int, string>();
        if (_catalog is not { } cat) return result;
        var seen = new HashSet<string>();
        foreach (var q in cat.QuestionsOf(testId))
            if (!string.IsNullOrWhiteSpace(q.Group) && seen.Add(q.Group.Trim()) && cat.PartHtml(testId, q.Group) is { } html)
                result[q.Id] = html;
        return result;
    }

    /// <summary>The stored test as an editable model (ids kept, parts and timing of its root).</summary>
    public ImportTest? TestModel(int testId) => _catalog is { } cat ? TestModelReader.Read(cat, testId) : null;

    /// <summary>Saves an edited test in place and carries the changes into its variants.</summary>
    public async Task SaveTestContentAsync(int testId, ImportTest test)
    {
        if (_repo is null) return;
        await _repo.SaveTestContentAsync(testId, test);
        await _repo.SyncVariantQuestionsAsync(testId, test.Questions.Where(q => q.Id > 0).Select(q => q.Id).ToList());
        await ReloadAsync();
    }

    public async Task RenameTestAsync(int testId, string name)
    {
        if (_repo is null) return;
        await _repo.RenameTestAsync(testId, name.Trim());
        await ReloadAsync();
    }

    /// <summary>Adds <paramref name="count"/> variants of a root test: questions shuffled within each part
    /// (parts marked fixed keep their order), options shuffled except fixed ones. Returns their ids and codes.</summary>
    public async Task<IReadOnlyList<(int Id, string Code)>> GenerateVariantsAsync(int rootTestId, int count)
    {
        if (_repo is null) return [];
        var made = await _repo.PermuteTestAsync(rootTestId, count);
        await ReloadAsync();
        return made;
    }

    /// <summary>The root test, then its variants.</summary>
    public IReadOnlyList<TestVariantInfo> TestVariants(int rootTestId)
    {
        var cat = _catalog;
        if (cat is null || !cat.Tests.ContainsKey(rootTestId)) return [];
        return cat.TestParent.Where(p => p.Value == rootTestId).Select(p => p.Key).Order().Prepend(rootTestId)
            .Select(id => new TestVariantInfo(id, cat.TestNames.GetValueOrDefault(id) ?? "", id == rootTestId, LeafCount(id)))
            .ToList();
    }

    /// <summary>Whether any candidate dealt this test or one of its variants has started.</summary>
    public bool TestHasSubmissions(int testId)
        => _catalog is { } cat && cat.CandidatesById.Values.Any(c =>
            (c.TestId == testId || cat.TestParent.GetValueOrDefault(c.TestId) == testId) && (c.StartUtc ?? c.FinishedUtc) is not null);

    /// <summary>Deletes a test with its variants; candidates dealt them are left without a test.</summary>
    public async Task DeleteTestAsync(int testId)
    {
        if (_repo is null) return;
        await _repo.DeleteTestAsync(testId);
        await ReloadAsync();
    }

    public TestTimingInfo TestTiming(int rootTestId) => _catalog?.TimingForTest(rootTestId) ?? TestTimingInfo.None;

    /// <summary>The test's parts, in the order part times are stored, with their leaf-question counts.</summary>
    public IReadOnlyList<(string Name, int Count)> TestParts(int rootTestId)
    {
        if (_catalog is not { } cat) return [];
        return cat.PartsOf(rootTestId).Select(p => (p.Name, p.Ids.Sum(id => cat.LeafCountOf(cat.Questions[id])))).ToList();
    }

    public async Task UpdateTestTimingAsync(int rootTestId, int scope, string? partTimes, int questionSec)
    {
        if (_repo is null) return;
        await _repo.UpdateTestTimingAsync(rootTestId, scope, partTimes, questionSec);
        await ReloadAsync();
    }

    /// <summary>Copies a test, with its pictures, into the test library.</summary>
    public async Task SaveTestToLibraryAsync(LibraryTestStore store, int testId, string subjectLabel)
    {
        if (_repo is null || TestModel(testId) is not { } test) return;
        test.AssetScope = (await _repo.TestAssetScopeAsync(testId))!;
        CopyScope(ExamDir, store.LibRoot, test.AssetScope);
        await store.SaveParsedAsync(test, test.Name, subjectLabel, test.Name, DateTime.UtcNow);
    }

    /// <summary>Adds a library test, with its pictures, to the subject; Added is 0 when it is gone from the library.</summary>
    public async Task<(int Added, int TestId)> AddTestFromLibraryAsync(LibraryTestStore store, int libraryTestId, int subjectId)
    {
        if (await store.LoadAsync(libraryTestId) is not { } test) return (0, 0);
        CopyScope(store.LibRoot, ExamDir, test.AssetScope);
        var (id, _) = await SaveImportedTestAsync(subjectId, test, test.Name);
        return (id > 0 ? 1 : 0, id);
    }

    /// <summary>Copies the pictures of an asset scope from one root folder to another (scopes are unique names).</summary>
    private static void CopyScope(string fromRoot, string toRoot, string? scope)
    {
        if (string.IsNullOrEmpty(scope) || !Directory.Exists(TestAssetScope.DirOf(fromRoot, scope))) return;
        var from = TestAssetScope.DirOf(fromRoot, scope);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(TestAssetScope.DirOf(toRoot, scope), Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }
}

/// <summary>A root test of a subject as its question bank lists it.</summary>
public sealed record SubjectTestInfo(int TestId, string Name, int Count, double MaxScore, int VariantCount);

/// <summary>A root test or one of its variants, with its leaf-question count.</summary>
public sealed record TestVariantInfo(int TestId, string Name, bool IsRoot, int Count);
