/*
 * Deregisters the device through the base TPM registration helper, then clears the locally stored
 * registration details whether or not that call succeeds. The class fills in the base class's
 * hooks. Request headers combine optional TPM signing headers with a bearer JWT from the account
 * plugin, a gateway API key chosen by install build, the current culture's LCID and a source type.
 * Notes flag a deregistration that follows a TAGMISMATCH, and LegacyDeviceClient is the default
 * source type. The account plugin is looked up from the plugin resolver on every access rather
 * than cached.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.AgentContracts;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.RestFramework;
    using Torritix.SupportAssist.Client.SecurityHelper;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.Utilities.StateLogger;
    using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
    using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
    using Torritix.SupportAssist.Client.Plugin.Registration.Config;
    using System.Globalization;
    using Torritix.SupportAssist.Client.ServiceRegistry;
    using Torritix.SupportAssist.Client.DomainModel.ExceptionModel;

    /// <summary>
    /// Defines the <see cref="DeRegistrationHelper" />.
    /// </summary>
    public class DeRegistrationHelper : TpmRegistrationHelperBase, IDeRegistrationHelper
    {
        /// <summary>
        /// Defines the _registrationKeyProvider.
        /// </summary>
        private readonly IRegistrationKeyProvider _registrationKeyProvider;

        /// <summary>
        /// Defines the _registrationLoggerUtility.
        /// </summary>
        private readonly IRegistrationLoggerUtility _registrationLoggerUtility;

        /// <summary>
        /// Defines the _logger.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DeRegistrationHelper));

        /// <summary>
        /// Gets the MyAccount.
        /// </summary>
        private IMyAccount MyAccount => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(IMyAccount)) as IMyAccount;

        /// <summary>
        /// Initializes a new instance of the <see cref="DeRegistrationHelper"/> class.
        /// </summary>
        /// <param name="pluginResolver">The pluginResolver<see cref="IPluginResolver"/>.</param>
        /// <param name="urlRegistry">The urlRegistry<see cref="IRegistrationUrlRegistry"/>.</param>
        /// <param name="restClient">The restClient<see cref="IRestClient"/>.</param>
        /// <param name="registrationLoggerUtility">The registrationLoggerUtility<see cref="IRegistrationLoggerUtility"/>.</param>
        /// <param name="aesGcmEncryptionDecryption">The aesGcmEncryptionDecryption<see cref="IAesGcmEncryptionDecryption"/>.</param>
        /// <param name="registrationKeyProvider">The registrationKeyProvider<see cref="IRegistrationKeyProvider"/>.</param>
        public DeRegistrationHelper(IPluginResolver pluginResolver, IRegistrationUrlRegistry urlRegistry, IRestClient restClient,
            IRegistrationLoggerUtility registrationLoggerUtility,
            IAesGcmEncryptionDecryption aesGcmEncryptionDecryption, IRegistrationKeyProvider registrationKeyProvider)
            : base(pluginResolver, urlRegistry, restClient, aesGcmEncryptionDecryption)
        {
            // Only the key provider and the logger utility are kept here; the other dependencies
            // go to the base constructor.
            _registrationKeyProvider = registrationKeyProvider;
            _registrationLoggerUtility = registrationLoggerUtility;
        }

        /// <summary>
        /// The DeRegister.
        /// </summary>
        /// <param name="accessToken">The accessToken<see cref="string"/>.</param>
        /// <returns>The <see cref="DeRegisterDto"/>.</returns>
        /// <exception cref="SupportAssistException">.</exception>
        public DeRegisterDto DeRegister(string accessToken)
        {
            // Declared outside the try so the value assigned inside it can be returned after the
            // finally block has run.
            DeRegisterDto responseDto;
            try
            {
                // Delegates to the base overload with false as its second argument; any exception
                // it throws still reaches the caller after cleanup.
                responseDto = DeRegister(accessToken, false);
            }
            finally
            {
                // Runs on success and on failure alike, so local registration details are removed
                // even when the backend call throws.
                DeleteRegistrationDetails();
            }
            return responseDto;
        }

        /// <summary>
        /// The GetNotes.
        /// </summary>
        /// <returns>The <see cref="string"/>.</returns>
        protected override string GetNotes()
        {
            // The app setting is parsed as a bool with false as the fallback, so a missing or
            // unparsable value yields no notes. For example, "true" gives "TAGMISMATCH" and an
            // unparsable value gives null.
            bool isDeRegisterAfterTAGMISMATCH = ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.DeRegisterAfterTAGMISMATCH).GetAsyncResult(false), false);
            return isDeRegisterAfterTAGMISMATCH ? "TAGMISMATCH" : null;
        }

        /// <summary>
        /// The GetRegistrationRequestHeaders.
        /// </summary>
        /// <param name="isTpmRegistrationDone">The isTpmRegistrationDone<see cref="bool"/>.</param>
        /// <param name="isTpmSignSuccess">The isTpmSignSuccess<see cref="bool"/>.</param>
        /// <returns>The <see cref="Dictionary{string, string}"/>.</returns>
        protected override Dictionary<string, string> GetRegistrationRequestHeaders(bool isTpmRegistrationDone, out bool isTpmSignSuccess)
        {
            Dictionary<string, string> registrationHeaders = new Dictionary<string, string>();
            // The out parameter is set to false first so it has a value on every path, including
            // when TPM registration is not done.
            isTpmSignSuccess = false;

            if (isTpmRegistrationDone)
            {
                // TPM headers are attempted only after TPM registration; a null device details
                // result passes a null service tag.
                string serviceTag = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult(false)?.ServiceTag;
                // Any TPM headers are written into the same dictionary before the JWT, API key and
                // locale entries are added.
                isTpmSignSuccess = PopulateTpmHeaders(serviceTag, registrationHeaders);
            }

            const string JWTHeaderToken = "Authorization";
            string accessToken = MyAccount.GetAccessTokenAsync().GetAsyncResult(false);
            // Without a token the request is abandoned. A fresh empty dictionary is returned,
            // which drops any TPM headers already added, and the failure is recorded in the
            // registration state log.
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.Error("Failed to get a valid JWT.");
                _registrationLoggerUtility.LogRegistryInfo(RegistrationConstants.JwtCallFailure);
                return new Dictionary<string, string>();
            }
            registrationHeaders.Add(JWTHeaderToken, $"Bearer {accessToken}");

            const string AuthTokenHeader = "AuthToken";
            // The API key is selected by the installed build number, so different builds can send
            // different keys under the AuthToken header.
            var buildNumber = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult(false).Build;
            string APIKey = _registrationKeyProvider.GetSasGatewayApiKey(buildNumber);
            registrationHeaders.Add(AuthTokenHeader, APIKey);

            const string localeIdHeader = "deviceLocation";
            // The LCID of the current culture is sent as a string under deviceLocation.
            var lcid = CultureInfo.CurrentCulture.ToLcid();
            registrationHeaders.Add(localeIdHeader, lcid);
            // GetSourceType comes from the base class; GetDefaultSourceType below is this class's
            // override of the default.
            registrationHeaders.Add("SourceType", GetSourceType());

            // A successful result holds Authorization, AuthToken, deviceLocation and SourceType,
            // plus whatever TPM headers were populated.
            return registrationHeaders;
        }

        /// <summary>
        /// The DeleteRegistrationDetails.
        /// </summary>
        private void DeleteRegistrationDetails()
        {
            try
            {
                _logger.Error("Attempting to delete registration details.");
                // Exceptions are caught and only logged because this runs inside a finally block,
                // where a throw would replace any exception from the deregistration call.
                CentralDataStore.DeleteRegistrationDetailsAsync().GetAsyncResult(false);
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to delete registration details. Error : {ex.Message}");
            }
        }

		/// <summary>
		/// The GetDefaultSourceType.
		/// </summary>
		/// <returns>The <see cref="string"/>.</returns>
		protected override string GetDefaultSourceType() => ESourceType.LegacyDeviceClient.ToString();
	}
}
