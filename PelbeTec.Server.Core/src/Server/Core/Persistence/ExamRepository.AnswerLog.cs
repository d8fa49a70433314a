/*
 * Loads one candidate's answer-log rows from SQLite and maps each dynamic Dapper row into an
 * AnswerLogRow, oldest id first, using a connection opened for this call only.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Persistence
{
    /// <summary>
    /// The server-side answer log, kept in SQLite. Each operation opens its own connection.
    /// </summary>
    public sealed partial class ExamRepository : IDisposable
    {
        /// <summary>All answer-log rows for a candidate, in id order.</summary>
        public async Task<IReadOnlyList<AnswerLogRow>> LoadAnswerLogAsync(long candidateId, CancellationToken ct = default)
        {
            await using var read = new SqliteConnection(_connectionString);
            await read.OpenAsync(ct);
            // SQLite hands integers back as long, so each numeric column is unboxed as long first
            // and then narrowed to int for question_id and attempt.
            var rows = await read.QueryAsync<dynamic>(
                "SELECT id, candidate_id, question_id, answers_text, client_seq, attempt, logged_utc " +
                "FROM answer_log WHERE candidate_id=@c ORDER BY id;", new { c = candidateId });
            var list = new List<AnswerLogRow>();
            // When ParseUtc gives null for logged_utc, the row is stamped with the current UTC
            // time instead.
            foreach (var r in rows)
                list.Add(new AnswerLogRow((long)r.id, (long)r.candidate_id, (int)(long)r.question_id, (string)r.answers_text, (long)r.client_seq, (int)(long)r.attempt,
                    ParseUtc((string)r.logged_utc) ?? DateTime.UtcNow));
            // A candidate with no rows yields an empty list, not null.
            return list;
        }
    }
}
