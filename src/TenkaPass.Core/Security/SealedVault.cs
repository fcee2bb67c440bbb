using System.Security.Cryptography;
using System.Text;
using TenkaPass.Core.Models;

namespace TenkaPass.Core.Security;

/// <summary>An envelope with the keys that opened or sealed it.</summary>
public sealed record SealedVault(VaultEnvelope Envelope, byte[] DataKey, byte[] KeyEncryptionKey);

/// <summary>AES-256-GCM with a random 12-byte nonce; blobs are base64 of nonce, ciphertext and tag.</summary>
internal static class VaultCipher
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static string Seal(byte[] key, byte[] plain, string vaultId)
    {
        var blob = new byte[NonceSize + plain.Length + TagSize];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), Encoding.UTF8.GetBytes(vaultId));
        return Convert.ToBase64String(blob);
    }

    /// <summary>Null when the key is wrong or the blob was altered.</summary>
    public static byte[]? Open(byte[] key, string sealedText, string vaultId)
    {
        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(sealedText);
        }
        catch (FormatException)
        {
            return null;
        }
        if (blob.Length < NonceSize + TagSize) return null;
        var plain = new byte[blob.Length - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(blob.AsSpan(0, NonceSize), blob.AsSpan(NonceSize, plain.Length), blob.AsSpan(NonceSize + plain.Length), plain, Encoding.UTF8.GetBytes(vaultId));
            return plain;
        }
        catch (AuthenticationTagMismatchException)
        {
            return null;
        }
    }
}
