/*
 * Turns the master password and a stored KDF config into the 32-byte key-encryption key, using
 * Argon2id or PBKDF2-SHA256 as the config's algorithm name says. New vaults get Argon2id settings
 * with a random salt, and the async entry point runs the slow derivation on the thread pool.
 */
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using TenkaPass.Core.Models;

namespace TenkaPass.Core.Security;

/// <summary>Derives the 32-byte key-encryption key from the master password.</summary>
public static class VaultKdf
{
    public const int KeySize = 32;

    /// <summary>Settings for a new vault: Argon2id, 19 MiB, 2 passes, one lane, a fresh 16-byte salt.</summary>
    public static KdfConfig NewConfig() => new()
    {
        Algorithm = "argon2id",
        Salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
        Iterations = 2,
        MemoryKiB = 19456,
        Parallelism = 1,
    };

    /// <summary>Runs on the thread pool: the derivation is deliberately slow.</summary>
    public static Task<byte[]> DeriveAsync(string password, KdfConfig kdf, CancellationToken ct = default)
        => Task.Run(() => Derive(password, kdf), ct);

    private static byte[] Derive(string password, KdfConfig kdf)
    {
        byte[] salt;
        try
        {
            // A salt that is not valid base64 makes the stored settings unusable, and this is
            // reported as a user-facing error.
            salt = Convert.FromBase64String(kdf.Salt);
        }
        catch (FormatException)
        {
            throw new TenkaPassException("The vault's key settings are damaged.");
        }
        var secret = Encoding.UTF8.GetBytes(password);
        try
        {
            // The name must match exactly, case included; an unknown name throws inside the try,
            // so the password bytes are still zeroed.
            switch (kdf.Algorithm)
            {
                case "argon2id":
                    using (var argon = new Argon2id(secret))
                    {
                        argon.Salt = salt;
                        argon.Iterations = kdf.Iterations;
                        argon.MemorySize = kdf.MemoryKiB;
                        argon.DegreeOfParallelism = kdf.Parallelism;
                        return argon.GetBytes(KeySize);
                    }
                case "pbkdf2-sha256":
                    return Rfc2898DeriveBytes.Pbkdf2(secret, salt, kdf.Iterations, HashAlgorithmName.SHA256, KeySize);
                default:
                    throw new TenkaPassException($"Unsupported key derivation \"{kdf.Algorithm}\".");
            }
        }
        finally
        {
            // Zeroes the UTF-8 copy of the password on every path; the password string itself is
            // left untouched.
            CryptographicOperations.ZeroMemory(secret);
        }
    }
}
