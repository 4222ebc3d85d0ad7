using System.Security.Cryptography;
using System.Text;

namespace obviVel.Core.Utilities;

/// <summary>
/// 민감 문자열(토큰·비밀번호) 저장용 AES 암·복호화 유틸리티
/// </summary>
public static class AesStringCipher
{
    /// <summary>Aes.IV</summary>
    private static readonly byte[] ZeroIv = new byte[16];

    /// <summary>
    /// 문자열을 지정 키로 AES-CBC(IV=0) 암호화해 Base64 문자열을 반환
    /// </summary>
    public static string Encrypt(string plainText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = ZeroIv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var enc = aes.CreateEncryptor();
        var bytes = Encoding.UTF8.GetBytes(plainText);
        return Convert.ToBase64String(enc.TransformFinalBlock(bytes, 0, bytes.Length));
    }

    /// <summary>
    /// Base64 암호문을 지정 키로 AES-CBC(IV=0) 복호화
    /// </summary>
    public static string Decrypt(string cipherText, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        aes.IV = ZeroIv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var dec = aes.CreateDecryptor();
        var encrypted = Convert.FromBase64String(cipherText);
        var plain = dec.TransformFinalBlock(encrypted, 0, encrypted.Length);
        return Encoding.UTF8.GetString(plain);
    }
}
