/*
 * Builds repeatable pack fixtures: seeded bytes, their lowercase SHA-256 hex, a versioned name
 * from its first 16 hex digits, and a PackEntry combining all three.
 */
using System.Security.Cryptography;

namespace SydeVan;

// Deterministic versioned packs and their SHA-256 digests.
internal static class PackTestData
{
    public static byte[] Bytes(int seed, int size)
    {
        byte[] b = new byte[size];
        new Random(seed).NextBytes(b);
        return b;
    }

    public static string Sha(byte[] b) => Convert.ToHexStringLower(SHA256.HashData(b));

    /// <summary>
    /// Passes PackNames.Valid only when id itself fits that pattern's id part.
    /// </summary>
    public static string Name(string id, byte[] b) => id + "-" + Sha(b)[..16] + ".pck";

    public static PackEntry Entry(string id, byte[] b, string mount = "boot") =>
        new(Name(id, b), b.LongLength, Sha(b), mount);
}
