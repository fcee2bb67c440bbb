using System.Security.Cryptography;
using System.Text;

namespace TenkaPass.Core.Security;

/// <summary>
/// The account server only ever sees a verifier: a hash of a key derived from the key-encryption
/// key, from which neither the password nor the vault keys can be recovered.
/// </summary>
public static class AccountKeys
{
    private static readonly byte[] AuthInfo = Encoding.UTF8.GetBytes("tenkapass/account-auth/v1");

    public static byte[] DeriveAuthKey(byte[] kek)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, kek, 32, salt: null, info: AuthInfo);

    public static string ComputeVerifier(byte[] authKey)
        => Convert.ToBase64String(SHA256.HashData(authKey));
}
