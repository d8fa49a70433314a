/*
 * Stores user accounts and email reset codes in a SQLite file, with every public async method
 * opening its own connection through OpenAsync and disposing it before returning. InitializeAsync
 * creates both tables and must run before the other methods query them. Passwords, recovery codes
 * and email codes are kept only as hash, salt and iteration count from PasswordHasher, and each
 * check goes back through PasswordHasher.Verify. A reset flows from IssueEmailResetCodeAsync,
 * which stores one hashed six-digit code per user, into ResetWithRecoveryAsync, which accepts
 * either the recovery code or that email code and then rewrites the password hash.
 */
using System.Security.Cryptography;
using Dapper;
using PelbeTec.Telemetry;
using Microsoft.Data.Sqlite;

namespace PelbeTec.Server.Core.Accounts;

/// <summary>
/// 账号表。
/// </summary>
public sealed class AccountRepository
{
    /// <summary>
    /// Built once in the constructor; with pooling off, each OpenAsync makes a fresh connection to
    /// the file.
    /// </summary>
    private readonly string _cs;
    /// <summary>
    /// Cap on email code checks: the counter is raised only while below this value, so one code
    /// allows at most five verifications before it is deleted.
    /// </summary>
    private const int EmailCodeMaxAttempts = 5;
    /// <summary>
    /// Public so callers can state how long an issued code stays valid; the expiry is stored as UTC
    /// round-trip text.
    /// </summary>
    public static readonly TimeSpan EmailCodeLifetime = TimeSpan.FromMinutes(15);

    public AccountRepository(string dbPath)
    {
        // The path returned by SqlitePath.EnsureWritable, not dbPath itself, becomes the data
        // source, and ReadWriteCreate creates the file if it is absent.
        var path = SqlitePath.EnsureWritable(dbPath, "PelbeTecExam");
        _cs = new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadWriteCreate, Pooling = false,
        }.ToString();
    }

    private async Task<SqliteConnection> OpenAsync(CancellationToken ct = default)
    {
        // The caller owns the returned connection and disposes it with await using.
        var c = new SqliteConnection(_cs);
        await c.OpenAsync(ct);
        return c;
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        await using var c = await OpenAsync(ct);
        // IF NOT EXISTS makes this safe to repeat on every start, but an existing table is left as
        // it is. email_reset_code is keyed on user_id, so a user holds at most one pending code.
        await c.ExecuteAsync("""
            CREATE TABLE IF NOT EXISTS app_user (
              id            INTEGER PRIMARY KEY,
              username      TEXT NOT NULL UNIQUE,
              display_name  TEXT,
              role          TEXT NOT NULL,
              email         TEXT,
              pwd_hash      BLOB NOT NULL,
              pwd_salt      BLOB NOT NULL,
              pwd_iter      INTEGER NOT NULL,
              recovery_hash BLOB,
              recovery_salt BLOB,
              recovery_iter INTEGER,
              created_at    TEXT NOT NULL,
              is_active     INTEGER NOT NULL DEFAULT 1
            );
            CREATE TABLE IF NOT EXISTS email_reset_code (
              user_id    INTEGER PRIMARY KEY,
              code_hash  BLOB NOT NULL,
              code_salt  BLOB NOT NULL,
              code_iter  INTEGER NOT NULL,
              expires_at TEXT NOT NULL,
              attempts   INTEGER NOT NULL DEFAULT 0
            );
            """);
    }

    /// <summary>
    /// Issues a one-time reset code only if the user has an email configured.
    /// </summary>
    public async Task<(UserRecord? User, string? Code)> IssueEmailResetCodeAsync(string username)
    {
        await using var c = await OpenAsync();
        var row = await c.QuerySingleOrDefaultAsync(
            "SELECT * FROM app_user WHERE username=@username AND is_active=1;", new { username });
        // An unknown or inactive username gives (null, null), while a user without an email gives
        // (user, null), so the caller can tell the two apart.
        if (row is null) return (null, null);
        UserRecord user = Map(row);
        if (string.IsNullOrWhiteSpace(user.Email)) return (user, null);

        // The upper bound is exclusive, so the value runs from 0 to 999999; D6 pads it, for
        // example 4217 becomes 004217.
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        var (hash, salt, iter) = PasswordHasher.Hash(code, 210_000);
        // INSERT OR REPLACE overwrites any earlier code for the user and resets attempts to 0, so
        // only the newest code can succeed.
        await c.ExecuteAsync("""
            INSERT OR REPLACE INTO email_reset_code (user_id, code_hash, code_salt, code_iter, expires_at, attempts)
            VALUES (@id, @h, @s, @i, @exp, 0);
            """, new { id = user.Id, h = hash, s = salt, i = iter, exp = (DateTime.UtcNow + EmailCodeLifetime).ToString("O") });
        return (user, code);
    }

    public async Task<string?> GetEmailAsync(string username)
    {
        await using var c = await OpenAsync();
        var email = await c.ExecuteScalarAsync<string?>(
            "SELECT email FROM app_user WHERE username=@username AND is_active=1;", new { username });
        // Blank emails are reported as null, matching the check in IssueEmailResetCodeAsync.
        return string.IsNullOrWhiteSpace(email) ? null : email;
    }

    public async Task SetEmailAsync(int userId, string? email)
    {
        await using var c = await OpenAsync();
        await c.ExecuteAsync("UPDATE app_user SET email=@email WHERE id=@userId;", new { email, userId });
    }

    public async Task DiscardEmailResetCodeAsync(int userId)
    {
        await using var c = await OpenAsync();
        // Deleting a missing row is not an error, so this can run whether or not a code was
        // issued.
        await c.ExecuteAsync("DELETE FROM email_reset_code WHERE user_id=@userId;", new { userId });
    }

    public async Task<int> CountAsync()
    {
        await using var c = await OpenAsync();
        // Counts inactive users as well, unlike AnyAdminAsync.
        return await c.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM app_user;");
    }

    public async Task<bool> AnyAdminAsync()
    {
        await using var c = await OpenAsync();
        // Matches the lowercase role text that CreateAsync writes.
        var n = await c.ExecuteScalarAsync<int>(
            "SELECT COUNT(*) FROM app_user WHERE role='admin' AND is_active=1;");
        return n > 0;
    }

    /// <summary>
    /// Creates a user and returns a freshly-generated recovery code.
    /// </summary>
    public async Task<(UserRecord User, string RecoveryCode)> CreateAsync(
        string username, string password, UserRole role, string? email = null, string? displayName = null)
    {
        // Both secrets are hashed before the connection opens; the plain recovery code leaves only
        // through the return value.
        var (ph, ps, pi) = PasswordHasher.Hash(password);
        var recoveryCode = GenerateRecoveryCode();
        var (rh, rs, ri) = PasswordHasher.Hash(recoveryCode);
        var now = DateTime.Now;

        await using var c = await OpenAsync();
        // The insert and last_insert_rowid run as one batch on the same connection, so the id read
        // is the row just inserted; a duplicate username breaks the UNIQUE constraint and throws.
        var id = await c.ExecuteScalarAsync<long>("""
            INSERT INTO app_user (username, display_name, role, email, pwd_hash, pwd_salt, pwd_iter,
                                  recovery_hash, recovery_salt, recovery_iter, created_at, is_active)
            VALUES (@username, @display, @role, @email, @ph, @ps, @pi, @rh, @rs, @ri, @created, 1);
            SELECT last_insert_rowid();
            """, new
            {
                username, display = displayName ?? username, role = role.ToString().ToLowerInvariant(),
                email, ph, ps, pi, rh, rs, ri, created = now.ToString("O"),
            });
        // The record is built from the inputs instead of being reread, with the display name
        // falling back to the username as stored.
        return (new UserRecord((int)id, username, displayName ?? username, role, email, now, true), recoveryCode);
    }

    public async Task<UserRecord?> VerifyLoginAsync(string username, string password)
    {
        await using var c = await OpenAsync();
        var row = await c.QuerySingleOrDefaultAsync(
            "SELECT * FROM app_user WHERE username=@username AND is_active=1;", new { username });
        // Unknown and inactive users give null exactly like a wrong password.
        if (row is null) return null;
        var ph = (byte[])row.pwd_hash; var ps = (byte[])row.pwd_salt; int pi = (int)row.pwd_iter;
        return PasswordHasher.Verify(password, ph, ps, pi) ? Map(row) : null;
    }

    public async Task<bool> ChangePasswordAsync(int userId, string oldPassword, string newPassword)
    {
        await using var c = await OpenAsync();
        var row = await c.QuerySingleOrDefaultAsync("SELECT * FROM app_user WHERE id=@userId;", new { userId });
        if (row is null) return false;
        var ph = (byte[])row.pwd_hash; var ps = (byte[])row.pwd_salt; int pi = (int)row.pwd_iter;
        if (!PasswordHasher.Verify(oldPassword, ph, ps, pi)) return false;
        // Reuses the open connection, so the check and the update share it.
        await SetPasswordAsync(c, userId, newPassword);
        return true;
    }

    /// <summary>
    /// 用恢复码或邮箱验证码重置密码，两者都不匹配就拒绝。
    /// </summary>
    public async Task<bool> ResetWithRecoveryAsync(string username, string recoveryCode, string newPassword)
    {
        await using var c = await OpenAsync();
        // This lookup has no is_active filter.
        var row = await c.QuerySingleOrDefaultAsync("SELECT * FROM app_user WHERE username=@username;", new { username });
        if (row is null) return false;

        int userId = (int)row.id;
        // The trimmed text is tried against the recovery hash first and then against the email
        // code.
        var code = recoveryCode.Trim();
        // A user with a null recovery_hash goes straight to the email code.
        bool recoveryCodeMatched = row.recovery_hash is not null
            && PasswordHasher.Verify(code, (byte[])row.recovery_hash, (byte[])row.recovery_salt, (int)row.recovery_iter);
        // Short-circuit: the email code is consumed, spending an attempt, only when the recovery
        // code fails, so a matching recovery code leaves any pending email code in place.
        if (!recoveryCodeMatched && !await ConsumeEmailCodeAsync(c, userId, code))
            return false;

        await SetPasswordAsync(c, userId, newPassword);
        return true;
    }

    private static async Task<bool> ConsumeEmailCodeAsync(SqliteConnection c, int userId, string code)
    {
        var row = await c.QuerySingleOrDefaultAsync("SELECT * FROM email_reset_code WHERE user_id=@userId;", new { userId });
        if (row is null) return false;
        // RoundtripKind keeps the UTC kind of the stored text, so the comparison with UtcNow is in
        // UTC. Unreadable, expired or exhausted codes are deleted so later calls fail at once.
        if (!DateTime.TryParse((string)row.expires_at, null, System.Globalization.DateTimeStyles.RoundtripKind, out var expiresAt)
            || DateTime.UtcNow > expiresAt
            || (long)row.attempts >= EmailCodeMaxAttempts)
        {
            await c.ExecuteAsync("DELETE FROM email_reset_code WHERE user_id=@userId;", new { userId });
            return false;
        }
        // The attempt is counted before the code is checked, and only while attempts remain, so
        // concurrent calls cannot all pass on the same count.
        var reserved = await c.ExecuteAsync(
            "UPDATE email_reset_code SET attempts = attempts + 1 WHERE user_id=@userId AND code_hash=@h AND attempts < @max;",
            new { userId, h = (byte[])row.code_hash, max = EmailCodeMaxAttempts });
        // Zero rows means the attempts ran out or the code was replaced since the read, since
        // code_hash must still equal the value read.
        if (reserved == 0) return false;
        // The attempt is spent either way; a wrong code keeps the row with its raised count, and
        // text of any length other than six fails without hashing.
        if (code.Length == 6 && PasswordHasher.Verify(code, (byte[])row.code_hash, (byte[])row.code_salt, (int)row.code_iter))
        {
            // Deleting on success makes the code single-use.
            await c.ExecuteAsync("DELETE FROM email_reset_code WHERE user_id=@userId;", new { userId });
            return true;
        }
        return false;
    }

    public async Task<IReadOnlyList<UserRecord>> ListAsync()
    {
        await using var c = await OpenAsync();
        var rows = await c.QueryAsync("SELECT * FROM app_user ORDER BY id;");
        // Includes inactive users, ordered by id.
        return rows.Select(r => (UserRecord)Map(r)).ToList();
    }

    public async Task SetPasswordByAdminAsync(int userId, string newPassword)
    {
        await using var c = await OpenAsync();
        // No old-password check, unlike ChangePasswordAsync.
        await SetPasswordAsync(c, userId, newPassword);
    }

    public async Task SetActiveAsync(int userId, bool active)
    {
        await using var c = await OpenAsync();
        // Stored as 1 or 0, which Map reads back as a long.
        await c.ExecuteAsync("UPDATE app_user SET is_active=@a WHERE id=@userId;", new { a = active ? 1 : 0, userId });
    }

    private static async Task SetPasswordAsync(SqliteConnection c, int userId, string newPassword)
    {
        // Each call writes a new hash, salt and iteration count from PasswordHasher.Hash with its
        // default iterations.
        var (ph, ps, pi) = PasswordHasher.Hash(newPassword);
        await c.ExecuteAsync(
            "UPDATE app_user SET pwd_hash=@ph, pwd_salt=@ps, pwd_iter=@pi WHERE id=@userId;",
            new { ph, ps, pi, userId });
    }

    private static UserRecord Map(dynamic r)
    {
        int id = (int)r.id;
        string username = (string)r.username;
        // A null display name falls back to the username.
        string display = r.display_name is null ? username : (string)r.display_name;
        // Any role text other than admin, compared case-insensitively, maps to Teacher.
        UserRole role = string.Equals((string)r.role, "admin", StringComparison.OrdinalIgnoreCase) ? UserRole.Admin : UserRole.Teacher;
        string? email = r.email is null ? null : (string)r.email;
        // An unparsable created_at falls back to the current time instead of failing.
        var created = DateTime.TryParse((string)r.created_at, out var dt) ? dt : DateTime.Now;
        // SQLite integers come back as long, so is_active is read as long and tested against zero.
        return new UserRecord(id, username, display, role, email, created, (long)r.is_active != 0);
    }

    private static string GenerateRecoveryCode()
    {
        // 4-4-4 分组的 12 位码。避免误读（没有 0/1/I/O）。
        Span<byte> bytes = stackalloc byte[12];
        RandomNumberGenerator.Fill(bytes);
        // Its 32 characters divide 256 evenly, so each byte maps by remainder, for example byte
        // 200 gives index 8, which is J.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        // Twelve code characters plus two dashes make fourteen.
        Span<char> ch = stackalloc char[14];
        int j = 0;
        for (int i = 0; i < 12; i++)
        {
            // Dashes go before the fifth and ninth characters, giving the XXXX-XXXX-XXXX shape.
            if (i == 4 || i == 8) ch[j++] = '-';
            ch[j++] = alphabet[bytes[i] % alphabet.Length];
        }
        return new string(ch.ToArray());
    }
}
