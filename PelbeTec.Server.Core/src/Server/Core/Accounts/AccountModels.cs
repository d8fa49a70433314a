/*
 * Defines account roles, the user record, and password hashing with PBKDF2-SHA256. Hash returns
 * the salt and iteration count to be stored with the hash, and Verify needs all three back.
 */
using System.Security.Cryptography;

namespace PelbeTec.Server.Core.Accounts;

/// <summary>Account roles; stored lower-case in <c>app_user.role</c>.</summary>
public enum UserRole { Admin = 0, Teacher = 1 }

public sealed record UserRecord(int Id, string Username, string DisplayName, UserRole Role, string? Email, DateTime Created, bool IsActive);

/// <summary>PBKDF2 (HMAC-SHA256) hashes with a random 16-byte salt.</summary>
public static class PasswordHasher
{
    /// <summary>
    /// Changing this affects only new hashes. Verify uses the iteration count stored with each
    /// hash.
    /// </summary>
    public const int DefaultIterations = 600_000;

    public static (byte[] Hash, byte[] Salt, int Iterations) Hash(string secret, int iterations = DefaultIterations)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // Produces a 32-byte hash from a fresh 16-byte random salt.
        return (Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA256, 32), salt, iterations);
    }

    /// <summary>
    /// Recomputes with the stored salt and count, at the stored hash's length, then compares in
    /// constant time.
    /// </summary>
    public static bool Verify(string secret, byte[] hash, byte[] salt, int iterations) =>
        CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA256, hash.Length), hash);
}
