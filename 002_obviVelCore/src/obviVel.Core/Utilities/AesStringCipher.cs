using System.Security.Cryptography;
using System.Text;

namespace obviVel.Core.Utilities;

/// <summary>
/// 민감 문자열(토큰·비밀번호) 저장용 AES 암·복호화 유틸리티
/// </summary>
public static class AesStringCipher
{
    /// <summary>Aes.IV of values written before the random IV and tag: still read, never written</summary>
    private static readonly byte[] ZeroIv = new byte[16];

    /// <summary>Marks a value written as IV | ciphertext | HMAC-SHA256 tag (Base64 holds no ':')</summary>
    public const string AuthenticatedPrefix = "v2:";

    /// <summary>
    /// 문자열을 지정 키로 AES-CBC(무작위 IV) 암호화하고 HMAC-SHA256 태그를 붙여 "v2:" + Base64(IV|암호문|태그) 문자열을 반환
    /// </summary>
    public static string Encrypt(string plainText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        var bytes = Encoding.UTF8.GetBytes(plainText);
        // Layout is 16-byte IV followed by the ciphertext. The MAC below covers both, so a changed
        // IV is detected too.
        var sealedBytes = aes.IV.Concat(enc.TransformFinalBlock(bytes, 0, bytes.Length)).ToArray();
        // The 32-byte HMAC-SHA256 tag is appended after IV and ciphertext.
        return AuthenticatedPrefix + Convert.ToBase64String(sealedBytes.Concat(HMACSHA256.HashData(MacKey(key), sealedBytes)).ToArray());
    }

    /// <summary>
    /// 암호문을 지정 키로 복호화: "v2:" 형식은 태그를 확인한 뒤 AES-CBC, 이전 Base64 형식은 AES-CBC(IV=0)
    /// </summary>
    /// <exception cref="CryptographicException">The tag does not match: altered, or written with another key.</exception>
    public static string Decrypt(string cipherText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        // This IV is used only by the unprefixed branch. The prefixed branch passes its stored IV
        // to DecryptCbc.
        aes.IV = ZeroIv;
        if (cipherText.StartsWith(AuthenticatedPrefix, StringComparison.Ordinal))
        {
            var sealedBytes = Convert.FromBase64String(cipherText[AuthenticatedPrefix.Length..]);
            // The last 32 bytes are the tag. tagStart below 16 means there is no room for the IV,
            // so the value is rejected before any slicing.
            var tagStart = sealedBytes.Length - 32;
            // The tag is checked before decrypting, so altered data never reaches CBC unpadding.
            // FixedTimeEquals takes the same time wherever the bytes differ.
            if (tagStart < 16 || !CryptographicOperations.FixedTimeEquals(
                    HMACSHA256.HashData(MacKey(key), sealedBytes.AsSpan(0, tagStart)), sealedBytes.AsSpan(tagStart)))
                throw new CryptographicException("The stored value was altered or written with another key.");
            // Bytes 0–15 are the IV. The ciphertext lies between the IV and the tag.
            return Encoding.UTF8.GetString(aes.DecryptCbc(sealedBytes.AsSpan(16, tagStart - 16), sealedBytes.AsSpan(0, 16)));
        }
        // Values without the prefix have no IV or tag and are decrypted directly with the zero IV.
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        var encrypted = Convert.FromBase64String(cipherText);
        var plain = dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>The tag's key, kept apart from the cipher's</summary>
    private static byte[] MacKey(byte[] key) => HMACSHA256.HashData(key, "obviVel.AesStringCipher.mac"u8);
}
