/*
 * Checks ExamRepository against a new database file for each test, built in its own temporary
 * directory and then initialized and seeded. Most tests change data through the repository and
 * then reload the catalog to check the result. The expected values therefore depend on the seed
 * data, which has two subjects and forty candidates, with candidate SV0001 linked to student HS001
 * in room "Phòng A1".
 */
using PelbeTec.Server.Core;
using PelbeTec.Server.Core.Persistence;
using Xunit;

namespace PelbeTec.Tests.ServerCore;

public class ExamRepositoryTests
{
    internal static async Task<ExamRepository> SeededAsync()
    {
        // A new temporary subdirectory per call means no test reads or writes another test's
        // database file.
        var repo = new ExamRepository(Path.Combine(Directory.CreateTempSubdirectory("pt-exam").FullName, "exam.db"));
        // The database is initialized before seeding, so the seed has its structure to write into.
        await repo.InitializeAsync();
        await repo.SeedLoadAsync();
        return repo;
    }

    [Fact]
    public async Task A_seeded_exam_db_loads_back_into_a_catalog()
    {
        using var repo = await SeededAsync();
        var cat = await repo.LoadCatalogAsync();

        Assert.Equal(2, cat.Subjects.Count);
        Assert.Equal(40, cat.CandidatesById.Count);
        Assert.Equal([1, 2, 3, 4, 5], cat.Tests[1].QuestionIds);
        Assert.Equal([6, 8], cat.Questions[3].Answers.Where(a => a.IsCorrected).Select(a => a.Id));
        var c = cat.CandidatesBySbd["SV0001"];
        Assert.Equal("HS001", c.StudentCode);
        Assert.Equal("Phòng A1", cat.Rooms[c.RoomId!.Value].Name);
        Assert.Equal(5, cat.QuestionsFor(c).Count);
    }

    [Fact]
    public async Task A_stored_answer_keeps_the_highest_client_sequence()
    {
        using var repo = await SeededAsync();
        var now = DateTime.UtcNow;
        // Both upserts target candidate 1 and question 2. The row keeps "3" because its ClientSeq
        // of 5 beats 3, even though the sequence-3 upsert is listed later in the batch.
        await repo.WriteBatchAsync([new AnswerUpserted(1, 2, "3", 5, now), new AnswerUpserted(1, 2, "4", 3, now)]);
        Assert.Equal(("3", 5L), repo.GetAnswerRowsForCandidate(1).Select(r => (r.AnswersText, r.ClientSeq)).Single());

        // A sequence of 7 is higher than the stored 5, so this later write replaces the answer.
        await repo.WriteBatchAsync([new AnswerUpserted(1, 2, "5", 7, now)]);
        Assert.Equal("5", repo.GetAnswerRowsForCandidate(1).Single().AnswersText);
    }

    [Fact]
    public async Task A_batch_of_persist_events_lands_in_one_write()
    {
        using var repo = await SeededAsync();
        var t = new DateTime(2026, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        // Candidate 1's penalty update comes after its CandidateFinished event. The expected
        // values show that the finish data stays and only the penalty and status change.
        await repo.WriteBatchAsync([
            new CandidateStarted(1, t, 1),
            new AnswerLogged(1, 2, "3", 1, 1, t),
            new SubjectUpdated(1, "Stopped", 120, t),
            new CandidateExtraUpdated(2, 300),
            new CandidateFinished(1, 7.5, 5, 6, 83.3, t.AddMinutes(30)),
            new CandidatePenaltyUpdated(3, 100, "phone", "Suspension", true, 0, 0, 6, 0, t),
            new CandidatePenaltyUpdated(1, 20, "talking", "Finished"),
        ]);

        var cat = await repo.LoadCatalogAsync();
        var c1 = cat.CandidatesById[1];
        Assert.Equal((t, t.AddMinutes(30), 7.5, 20, "Finished"), (c1.StartUtc, c1.FinishedUtc, c1.Score, c1.Penalty, c1.Status));
        Assert.Equal(("Stopped", 120, t), (cat.Subjects[1].Status, cat.Subjects[1].Time.ExtraSeconds, cat.Subjects[1].LatestJoinUtc));
        Assert.Equal(300, cat.CandidatesById[2].ExtraSeconds);
        // Candidate 3 has no finish event, so its zero score and finish time of t come from the
        // penalty update's own arguments.
        Assert.Equal(("Suspension", 0d, t), (cat.CandidatesById[3].Status, cat.CandidatesById[3].Score, cat.CandidatesById[3].FinishedUtc));
        // One AnswerLogged event leaves exactly one entry in candidate 1's answer log.
        Assert.Single(await repo.LoadAnswerLogAsync(1));
    }

    [Fact]
    public async Task Candidates_import_into_a_subject_linked_to_students()
    {
        using var repo = await SeededAsync();
        var res = await repo.ImportCandidatesAsync([
            new NewCandidate("NEW1", "An", 2, 1, ExtraMin: 5, ExtraSec: 30),
            new NewCandidate("SV0002", "Renamed", 2, 1),
            new NewCandidate(" ", "Nobody", 2, 1),
        ]);

        // NEW1 is added, the existing SV0002 is updated, and the blank " " number is skipped.
        // Affected counts added plus updated: 1 + 1 = 2.
        Assert.Equal((1, 1, 1, 2), (res.Added, res.Updated, res.Skipped, res.Affected));
        var cat = await repo.LoadCatalogAsync();
        var added = cat.CandidatesBySbd["NEW1"];
        // ExtraMin 5 and ExtraSec 30 give 5 × 60 + 30 = 330 extra seconds. The new candidate's
        // student code equals its Sbd, and it starts in the NotLogin status.
        Assert.Equal((2, 330, "NEW1", "NotLogin"), (added.SubjectId, added.ExtraSeconds, added.StudentCode, added.Status));
        Assert.Equal("Renamed", cat.CandidatesBySbd["SV0002"].FullName);
    }

    [Fact]
    public async Task A_candidate_edited_to_another_students_code_is_linked_to_that_student()
    {
        using var repo = await SeededAsync();
        var c = (await repo.LoadCatalogAsync()).CandidatesBySbd["SV0003"];
        // Only the student code changes, from SV0003's own code to HS001.
        await repo.UpdateCandidateFullAsync(c.Id, c.Sbd, c.FullName, "HS001", "", c.RoomId, c.SlotId, 0);
        var cat = await repo.LoadCatalogAsync();
        // The edited candidate now has the same StudentId as SV0001, which already belonged to
        // HS001.
        Assert.Equal(("HS001", cat.CandidatesBySbd["SV0001"].StudentId), (cat.CandidatesBySbd["SV0003"].StudentCode, cat.CandidatesBySbd["SV0003"].StudentId));
    }

    /// <summary>
    /// The seeded Random makes the shuffle repeatable. The expected result equals the prior order
    /// passed in.
    /// </summary>
    [Fact]
    public void A_shuffled_version_synced_again_keeps_the_places_its_answers_had()
    {
        // Answer 1 is fixed; the free answers stood at places 4, 0, 5, 2 and 3.
        Assert.Equal([4, 1, 0, 5, 2, 3], ExamRepository.PlaceAnswers([false, true, false, false, false, false], [4, 1, 0, 5, 2, 3], true, new Random(1)));
    }

    [Fact]
    public async Task Passwords_are_set_by_each_mode()
    {
        using var repo = await SeededAsync();
        await repo.SetStudentBirthdaysAsync([("HS002", "05/03/2012")]);
        await repo.SetStudentPasswordAsync(4, "keep");

        // Under ByCode, student 1's password becomes its code, HS001.
        Assert.Equal(1, await repo.ApplyPasswordModeAsync(PasswordMode.ByCode, null, 0, false, studentIds: [1]));
        // Only student 2 has a birthday, so only it changes. Its "05/03/2012" is stored as
        // "05032012", and student 5 stays null.
        Assert.Equal(1, await repo.ApplyPasswordModeAsync(PasswordMode.DateOfBirth, null, 0, false, studentIds: [2, 5]));
        // Overwrite is false, so student 4 keeps "keep" and only student 3 gets an eight-character
        // random password.
        Assert.Equal(1, await repo.ApplyPasswordModeAsync(PasswordMode.Random, null, 8, false, studentIds: [3, 4]));
        // Candidate 7 (student 4, subject 1) is chosen through its candidate id; overwrite replaces "keep".
        Assert.Equal(1, await repo.ApplyPasswordModeAsync(PasswordMode.Fixed, "abc", 0, true, candidateIds: [7]));

        var st = (await repo.LoadCatalogAsync()).Students;
        Assert.Equal(("HS001", "05032012", "abc", null), (st[1].Password, st[2].Password, st[4].Password, st[5].Password));
        Assert.Equal(8, st[3].Password!.Length);
    }
}
