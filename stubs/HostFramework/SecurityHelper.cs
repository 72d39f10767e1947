// Stand-in for the host's Torritix.SupportAssist.Client.SecurityHelper, written from the plug-in's calls:
// the trusted-domain check, AES-CBC, AES-GCM and RSA helpers, done for real with System.Security.Cryptography.
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Torritix.SupportAssist.Client.SecurityHelper
{
    public interface ICertificateUtility
    {
        bool ValidateDomain(string? url);
        string GetModulus(string rsaXml);
        string GetExponent(string rsaXml);
    }

    public class CertificateUtility : ICertificateUtility
    {
        /// <summary>True for an absolute http(s) URL on this machine or under torritix.example.</summary>
        public bool ValidateDomain(string? url) =>
            Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && (uri.IsLoopback || uri.Host == "torritix.example" || uri.Host.EndsWith(".torritix.example", StringComparison.OrdinalIgnoreCase));

        public string GetModulus(string rsaXml) => XElement.Parse(rsaXml).Element("Modulus")?.Value ?? string.Empty;

        public string GetExponent(string rsaXml) => XElement.Parse(rsaXml).Element("Exponent")?.Value ?? string.Empty;
    }

    public interface IEncryptionDecryption
    {
        string DecryptString(string cipherText, string key);
    }

    /// <summary>AES-256-CBC; the key is the SHA-256 of the key string, the base64 cipher starts with its 16-byte IV.</summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
        public string DecryptString(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Encoding.UTF8.GetString(aes.DecryptCbc(data.AsSpan(16), data.AsSpan(0, 16)));
        }
    }

    public interface IAesGcmEncryptionDecryption
    {
        string Decrypt(string cipherText, string key);
    }

    /// <summary>AES-GCM; the key is base64, the base64 cipher is its 12-byte nonce, the cipher text and the 16-byte tag.</summary>
    public class AesGcmEncryptionDecryption : IAesGcmEncryptionDecryption
    {
        public string Decrypt(string cipherText, string key)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            byte[] plain = new byte[data.Length - 28];
            using var aes = new AesGcm(Convert.FromBase64String(key), 16);
            aes.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plain.Length), data.AsSpan(data.Length - 16), plain);
            return Encoding.UTF8.GetString(plain);
        }
    }

    public static class AsymmetricValidation
    {
        /// <summary>A new 2048-bit RSA key as XML, with its private parts when asked.</summary>
        public static string GenerateAndExportKeys(bool includePrivateParameters)
        {
            using var rsa = RSA.Create(2048);
            return rsa.ToXmlString(includePrivateParameters);
        }

        /// <summary>A base64 RSA SHA-256 PKCS#1 signature of the text.</summary>
        public static string HashAndSignData(string plainText, string rsaXmlKey)
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(rsaXmlKey);
            return Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(plainText), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }

        public static string DecryptUsingRSAKey(byte[] data, string rsaXmlKey, bool useOaep)
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(rsaXmlKey);
            return Encoding.UTF8.GetString(rsa.Decrypt(data, useOaep ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.Pkcs1));
        }
    }
}
