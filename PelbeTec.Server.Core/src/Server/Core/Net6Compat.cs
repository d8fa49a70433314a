using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;

namespace PelbeTec.Server.Core;

/// <summary>
/// Thin wrappers over framework helpers used across the shared project.
/// </summary>
internal static class Net6Compat
{
    /// <summary>
    /// Each member forwards directly to the matching framework call, giving shared code a single
    /// place to reach these helpers.
    /// </summary>
    public static IResult EmptyResult => Results.Empty;

    public static byte[] Sha256(Stream stream) => SHA256.HashData(stream);
    public static AesGcm CreateAesGcm(byte[] key, int tagSize) => new(key, tagSize);
}
