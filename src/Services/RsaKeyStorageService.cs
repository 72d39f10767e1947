namespace Torritix.SupportAssist.Client.Plugin.Registration.Services
{
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.SecurityHelper;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.ServiceRegistry;
    using Torritix.SupportAssist.Client.Logger;
    using System.Xml.Linq;

    /// <summary>
    /// Defines the <see cref="RsaKeyStorageService" />.
    /// </summary>
    public class RsaKeyStorageService : IRsaKeyStorageService
    {
        /// <summary>
        /// Defines the _pluginResolver.
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Defines the _logger.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(RsaKeyStorageService));

        /// <summary>
        /// Gets the CentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="RsaKeyStorageService"/> class.
        /// </summary>
        /// <param name="pluginResolver">The pluginResolver<see cref="IPluginResolver"/>.</param>
        public RsaKeyStorageService(IPluginResolver pluginResolver)
        {
            // The resolver is kept rather than the store, so every use of CentralDataStore
            // resolves the plugin again. If the resolved plugin is not an ICentralDataStore, the
            // `as` cast yields null and StoreKey or GetRsaXmlConfiguration throws
            // NullReferenceException.
            _pluginResolver = pluginResolver;
        }

        /// <summary>
        /// The GenerateKey.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        public string GenerateKey()
        {
            _logger.Info(">> Generate Key | Attempting to Generate RSA Public-Private Key Pair.");
            return AsymmetricValidation.GenerateAndExportKeys(true);
        }

        /// <summary>
        /// The StoreKey.
        /// </summary>
        /// <param name="keyXml">The keyXml<see cref="string"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        public bool StoreKey(string keyXml)
        {
            _logger.Info("Storing RSA Key XML.");
            // Validation runs before saving, so malformed XML or a key holding only public
            // parameters never reaches the store and false is returned.
            if (!IsValid(keyXml))
            {
                _logger.Warning("Invalid RSA Key XML");
                return false;
            }
            bool result = CentralDataStore.SaveAppSettingValueAsync(EAppSetting.RSANewPairXmlKey, keyXml, true).GetAsyncResult(false);
            if (result)
            {
                _logger.Info("RSA Key XML stored successfully.");
                return result;
            }

            _logger.Info("Failed to store RSA Key XML.");
            return result;
        }

        /// <summary>
        /// The GetRsaXmlConfiguration.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        public string GetRsaXmlConfiguration()
        {
            return CentralDataStore.GetAppSettingsValueAsync(EAppSetting.RSANewPairXmlKey).GetAsyncResult(false);
        }

        /// <summary>
        /// The DecryptUsingRSAKey.
        /// </summary>
        /// <param name="symmetricKeyBytes">The symmetricKeyBytes<see cref="byte[]"/>.</param>
        /// <param name="rsaXmlKey">The rsaXmlKey<see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public string DecryptUsingRSAKey(byte[] symmetricKeyBytes, string rsaXmlKey)
        {
            return AsymmetricValidation.DecryptUsingRSAKey(symmetricKeyBytes, rsaXmlKey, true);
        }

        /// <summary>
        /// The HashAndSignData.
        /// </summary>
        /// <param name="plainText">The plainText<see cref="string"/>.</param>
        /// <param name="rsaXmlKey">The rsaXmlKey<see cref="string"/>.</param>
        /// <returns>The <see cref="string"/>.</returns>
        public string HashAndSignData(string plainText, string rsaXmlKey)
        {
            return AsymmetricValidation.HashAndSignData(plainText, rsaXmlKey);
        }

        /// <summary>
        /// The IsValid.
        /// </summary>
        /// <param name="keyXmlString">The keyXmlString<see cref="string"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsValid(string keyXmlString)
        {
            // Any exception here becomes false, including XmlException from malformed input and
            // NullReferenceException from a missing element. Validation never throws to StoreKey.
            try
            {
                if (string.IsNullOrEmpty(keyXmlString))
                {
                    _logger.Info("Key information is not present");
                    return false;
                }

                // The root element's name is not checked. Only its direct children are inspected.
                XElement? root = XElement.Parse(keyXmlString);
                // These are the element names of a full private key in the .NET RSA XML format. A
                // public-only key, which has just Modulus and Exponent, fails on "P". Any stops at
                // the first failing name.
                if (new System.Collections.Generic.List<string>() { "Modulus", "Exponent", "P", "Q", "DP", "DQ", "InverseQ", "D" }
                    .Any(keyParameter => IsInvalidKeyParameter(keyParameter, root)))
                {
                    _logger.Error("Key information saved is not valid.");
                    return false;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                _logger.Error($"An exception occurred while validating the RSA key: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// The IsInvalidKeyParameter.
        /// </summary>
        /// <param name="keyParameter">The keyParameter<see cref="string"/>.</param>
        /// <param name="rootElement">The rootElement<see cref="XElement"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private static bool IsInvalidKeyParameter(string keyParameter, XElement rootElement)
        {
            // An absent element makes Element() return null, so .Value throws and IsValid's catch
            // rejects the key. An element with empty text is rejected here directly.
            return string.IsNullOrEmpty(rootElement.Element(keyParameter).Value);
        }
    }
}
