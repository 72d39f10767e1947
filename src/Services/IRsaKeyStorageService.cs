namespace Torritix.SupportAssist.Client.Plugin.Registration.Services
{
    /// <summary>
    /// Contract for an RSA key held as XML text. DecryptUsingRSAKey and HashAndSignData receive the
    /// key XML as an argument, so callers must pass it on every call.
    /// </summary>
    public interface IRsaKeyStorageService
    {
        /// <summary>
        /// Generate and store trimmed RSA key
        /// </summary>
        /// <returns>generated key</returns>
        string GenerateKey();

        /// <summary>
        /// Store re-combination rsa key
        /// </summary>
        /// <param name="keyXml">Recombination modulus</param>
        bool StoreKey(string keyXml);

        /// <summary>
        /// GetRsaXmlConfiguration
        /// </summary>
        string GetRsaXmlConfiguration();

        /// <summary>
        /// DecryptUsingRSAKey
        /// </summary>
        /// <param name="symmetricKeyBytes"></param>
        /// <param name="rsaXmlKey"></param>
        string DecryptUsingRSAKey(byte[] symmetricKeyBytes, string rsaXmlKey);

        /// <summary>
        /// Hash and sign the data with the rsa key
        /// </summary>
        string HashAndSignData(string plainText, string rsaXmlKey);
    }
}
