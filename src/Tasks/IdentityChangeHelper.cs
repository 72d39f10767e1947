/*
 * Rotates the device's RSA key pair with the identity change service. HalfYearlyKeyExchangeAsync
 * reads the stored registration id and service tag, then signs "serviceTag,registrationId" with
 * the currently stored private key. It builds headers carrying that signature, a server time and a
 * gateway API key, generates a fresh key pair and sends the new public exponent and modulus in a
 * PUT request. The new pair is saved only when the service acknowledges the key, so after any
 * failure the stored key is left as it was. Every failure path returns null, and most of them
 * record a status through the registration logger utility.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    using Torritix.SupportAssist.Client.Logger;
    using Torritix.SupportAssist.Client.DomainModel;
    using Torritix.SupportAssist.Client.DomainModel.ExceptionModel;
    using Torritix.SupportAssist.Client.RestFramework;
    using Torritix.SupportAssist.Client.SecurityHelper;
    using Torritix.SupportAssist.Client.Utilities;
    using Torritix.SupportAssist.Client.Utilities.StateLogger;
    using Torritix.SupportAssist.Client.AgentContracts;
    using System;
    using Microsoft.Extensions.DependencyInjection;
    using System.Text;
    using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
    using System.Globalization;
    using Torritix.SupportAssist.Client.Plugin.Registration.Services;
    using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
    using Torritix.SupportAssist.Client.Plugin.Registration.Config;
    using Torritix.SupportAssist.Client.ServiceRegistry;

    /// <summary>
    /// Defines the <see cref="IdentityChangeHelper" />.
    /// </summary>
    public class IdentityChangeHelper : IIdentityChangeHelper
    {
        /// <summary>
        /// Defines the _restClient.
        /// </summary>
        private readonly IRestClient _restClient;

        /// <summary>
        /// Defines the _pluginResolver.
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Defines the _rsaKeyStorageService.
        /// </summary>
        private readonly IRsaKeyStorageService _rsaKeyStorageService;

        /// <summary>
        /// Defines the _certificateUtility.
        /// </summary>
        private readonly ICertificateUtility _certificateUtility;

        /// <summary>
        /// Defines the _registrationKeyProvider.
        /// </summary>
        private readonly IRegistrationKeyProvider _registrationKeyProvider;

        /// <summary>
        /// Defines the _urlRegistry.
        /// </summary>
        private readonly IRegistrationUrlRegistry _urlRegistry;

        /// <summary>
        /// Defines the _registrationUtility.
        /// </summary>
        private readonly IRegistrationLoggerUtility _registrationUtility;

        /// <summary>
        /// Defines the _logger.
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(IdentityChangeHelper));

        /// <summary>
        /// Gets the MyAccount.
        /// </summary>
        private IMyAccount MyAccount => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(IMyAccount)) as IMyAccount;

        /// <summary>
        /// Gets the CentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(ICentralDataStore)) as ICentralDataStore;

        /// <summary>
        /// Initializes a new instance of the <see cref="IdentityChangeHelper"/> class.
        /// </summary>
        /// <param name="pluginResolver">The pluginResolver<see cref="IPluginResolver"/>.</param>
        /// <param name="rsaKeyStorageService">The rsaKeyStorageService<see cref="IRsaKeyStorageService"/>.</param>
        /// <param name="newRegistrationHelper">The newRegistrationHelper<see cref="INewRegistrationHelper"/>.</param>
        /// <param name="certificateUtility">The certificateUtility<see cref="ICertificateUtility"/>.</param>
        /// <param name="urlRegistry">The urlRegistry<see cref="IRegistrationUrlRegistry"/>.</param>
        /// <param name="restClient">The restClient<see cref="IRestClient"/>.</param>
        /// <param name="registrationKeyProvider">The registrationKeyProvider<see cref="IRegistrationKeyProvider"/>.</param>
        public IdentityChangeHelper(IPluginResolver pluginResolver, IRsaKeyStorageService rsaKeyStorageService,
            INewRegistrationHelper newRegistrationHelper, ICertificateUtility certificateUtility,
            IRegistrationUrlRegistry urlRegistry, IRestClient restClient,
            IRegistrationKeyProvider registrationKeyProvider)
        {
            _restClient = restClient;
            _pluginResolver = pluginResolver;
            _rsaKeyStorageService = rsaKeyStorageService;
            _certificateUtility = certificateUtility;
            _registrationKeyProvider = registrationKeyProvider;
            _urlRegistry = urlRegistry;
            // The logger utility is resolved from the registration dependency container for the
            // agent rather than injected; if Register returns null, the field stays null.
            _registrationUtility = RegistrationDependencyResolver.GetInstance()
                .Register(RegistrationManager.Agent)
                ?.GetService(typeof(IRegistrationLoggerUtility)) as IRegistrationLoggerUtility;
        }

        /// <summary>
        /// The HalfYearlyKeyExchangeAsync.
        /// </summary>
        /// <returns>The <see cref="Task{ClientDto}"/>.</returns>
        public async Task<ClientDto> HalfYearlyKeyExchangeAsync()
        {
            _logger.Info("Half Yearly Key Exchange.");

            //1) Get Service Tag and RegistrationId
            RegisterResponse? registrationDetails = await CentralDataStore.GetRegistrationDetailsAsync();
            // The details are dereferenced directly, so the store must return a registration
            // record; only an empty registration id is handled as a failure.
            string? registrationId = registrationDetails.RegistrationId;
            if (string.IsNullOrEmpty(registrationId))
            {
                _logger.Error("RegistrationId is not present.");
                return null;
            }

            DeviceDetails? deviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
            var serviceTag = deviceDetails.ServiceTag;
            if (string.IsNullOrEmpty(serviceTag))
            {
                _logger.Error("Invalid Service Tag.");
                _registrationUtility.LogRegistryInfo(RegistrationConstants.InvalidServiceTag);
                return null;
            }

            //2) Build the authMessage
            var message = $"{serviceTag},{registrationId}";
            // Example: tag "ABC1234" and id "r-1" give the message "ABC1234,r-1". That text is
            // signed as it stands, while its UTF-8 bytes are Base64-encoded for the authMsg
            // header, so the server receives both the signature and the signed text.
            var authMessage = Convert.ToBase64String(Encoding.UTF8.GetBytes(message));

            //3) Validate the identity change domain
            _logger.Info("Generating new RSA XML Key Pair for Key Exchange.");
            var identityChangeUrl = _urlRegistry.IdentityChangeUrl;
            // The URL is checked before any key material is read or generated, so a rejected
            // domain costs no signing or key generation.
            if (!_certificateUtility.ValidateDomain(identityChangeUrl))
            {
                _registrationUtility.LogRegistryInfo(RegistrationConstants.InvalidDomain);
                _logger.Error("Invalid Domain for Identity Change.");
                return null;
            }

            // This is the previously stored pair; signing with it shows possession of the old key
            // before the new one is offered.
            var rsaXmlKey = _rsaKeyStorageService.GetRsaXmlConfiguration();

            //before calling registration authentication sign the data with the old RSA key.
            var authToken = _rsaKeyStorageService.HashAndSignData(message, rsaXmlKey);

            //4) get Registration Headers
            Dictionary<string, string> headers = await GetIdentityChangeHeadersAsync(authToken, authMessage);

            // An empty dictionary is the failure signal from GetIdentityChangeHeadersAsync, for
            // example when no server time could be obtained.
            if (headers.Count == 0)
            {
                _logger.Error("Failed to get request headers.");
                return null;
            }

            // The new pair is generated only after the headers succeed, and it exists only in this
            // local until the service acknowledges it.
            string keyValueXml = _rsaKeyStorageService.GenerateKey();

            //5) get Request Body
            IdentityChangeDto body = await GetIdentityChangeDtoAsync(keyValueXml, registrationId);

            //6) Send the identity change request
            string errorCode = string.Empty;
            // These common headers are passed to the REST call separately from the identity change
            // headers built above.
            var installDetail = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var subClientType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult(false);
            var commonReqHeaders = new Dictionary<string, string>
                                   {
                                       { "ClientVersion", installDetail.Version },
                                       { "SubClientType", subClientType.ToString() },
                                       { "DeviceID", serviceTag }
                                   };

            // errorCode is captured by the lambda and overwritten through the out argument on
            // every attempt. The retry condition and the success check below therefore both see
            // the code from the latest attempt.
            var response = await RetryPolicyManager.ExecuteAsync<IdentityChangeDto>(() =>
            {
                _logger.Info(">>Identity Change | KeyExchange | REST.");
                return _restClient.PerformAction<IdentityChangeDto, IdentityChangeDto>(EHttpRestVerb.Put, identityChangeUrl, headers, body, commonReqHeaders, out errorCode);
            },
            retryOptions =>
            {
                retryOptions.RetryWhen((response, retryCount) =>
                {
                    // Only error code "4010" triggers a retry, and RetryAttempts(1) allows at most
                    // one further attempt.
                    return errorCode.EqualsIgnoreCase("4010");
                })
                .OnBeginRetry((response, retryCount) =>
                {
                    _logger.Debug("Attempting to reset and fetch latest NTP Epoch Time.");
                    // Passing true forces a fresh server time. Writing it into the same headers
                    // dictionary that the request lambda reads means the retried request sends the
                    // new ntpValue.
                    long resetServerTime = MyAccount.GetServerTimeAsync(true).GetAsyncResult(false);
                    headers["ntpValue"] = resetServerTime.ToString();
                    // Reports to the retry policy whether a positive server time was obtained.
                    return resetServerTime > 0;
                })
                .RetryAttempts(1)
                .OnEndRetry((response, retryCount) =>
                {
                    _logger.Info("<<Identity Change | KeyExchange | REST.");
                    return response;
                });
            });

            // Success needs all three conditions: a response object, no error code from the last
            // attempt, and an acknowledged registration status.
            if (response is not null && string.IsNullOrEmpty(errorCode) && IsIdentityChangeSuccess(response))
            {
                _logger.Info($"Key Acknowledged. Identity Change for Scheduled Key Exchange. Success.");
                // A new DTO carries only the registration id, falling back to the stored id when
                // the response has none.
                IdentityChangeDto identityChangeResponse = new IdentityChangeDto
                {
                    RegistrationId = response.RegistrationId ?? registrationId,
                };
                // The stored registration's connection string is put back on the result, since
                // only the registration id is copied from the response.
                RestoreConnectionString(registrationDetails.ConnectionString, identityChangeResponse);

                // Replace new RSA-XML key pair in db as Identity change successful for new key
                _logger.Info("Saving new RSA XML KeyPair in Database.");
                // Storing happens only after acknowledgement; StoreKey checks that the XML has
                // every key parameter before saving it.
                _rsaKeyStorageService.StoreKey(keyValueXml);
                return identityChangeResponse;
            }
            else
            {
                // The new pair is simply not stored, so the old key stays in use. The last error
                // code, which may be empty, is recorded in the registration state.
                _registrationUtility.LogRegistryInfo(new RegistrationStatus { Code = errorCode });
                _logger.Error("Identity Change for Scheduled Key Exchange failed.");
                _logger.Debug("New RSA XML KeyPair has been discarded.");
                return null;
            }
        }

        /// <summary>
        /// The RestoreConnectionString.
        /// </summary>
        /// <param name="connectionString">The connectionString<see cref="string"/>.</param>
        /// <param name="identityChangeResponse">The identityChangeResponse<see cref="ClientDto"/>.</param>
        private void RestoreConnectionString(string connectionString, ClientDto identityChangeResponse)
        {
            // When the guard passes, Device is replaced wholesale with one that holds only the
            // provisioning connection string.
            if (identityChangeResponse is not null)
            {
                _logger.Debug("Restoring the connection string after identity change.");
                identityChangeResponse.Device = new DeviceDto
                {
                    Provisioning = new ProvisioningDeviceDto { ConnectionString = connectionString }
                };
            }
        }

        /// <summary>
        /// The IsIdentityChangeSuccess.
        /// </summary>
        /// <param name="identityChangeResponse">The identityChangeResponse<see cref="IdentityChangeDto"/>.</param>
        /// <returns>The <see cref="bool"/>.</returns>
        private bool IsIdentityChangeSuccess(IdentityChangeDto identityChangeResponse)
        {
            const string keyAcknowledged = "KeyAcknowleged";
            // The comparison ignores case; a null status is not equal, so it counts as a failure.
            var isKeyAcknowledged = string.Equals(identityChangeResponse.RegistrationStatus, keyAcknowledged, StringComparison.OrdinalIgnoreCase);
            _logger.Debug($"IsKeyAcknowledged : {isKeyAcknowledged}");
            return isKeyAcknowledged;
        }

        /// <summary>
        /// The GetIdentityChangeHeadersAsync.
        /// </summary>
        /// <param name="authToken">The authToken<see cref="string"/>.</param>
        /// <param name="encodedAuthMessage">The encodedAuthMessage<see cref="string"/>.</param>
        /// <returns>The <see cref="Task{Dictionary{string, string}}"/>.</returns>
        private async Task<Dictionary<string, string>> GetIdentityChangeHeadersAsync(string authToken, string encodedAuthMessage)
        {

            Dictionary<string, string> registrationHeaders = new();

            // This name must match the key that the retry path in HalfYearlyKeyExchangeAsync
            // overwrites with a refreshed time.
            const string ntpHeaderName = "ntpValue";
            // false asks for the server time without forcing a reset, unlike the retry path; a
            // value of zero or less means no time was available.
            long serverTime = await MyAccount.GetServerTimeAsync(false);
            if (serverTime <= 0)
            {
                _logger.Warning("Failed to get NTP Server Time.");
                //inform registration state machine about error
                _registrationUtility.LogRegistryInfo(RegistrationConstants.ServerTimeNotExists);
                // An empty dictionary is returned rather than partial headers, so the caller's
                // Count == 0 check catches this case.
                return new Dictionary<string, string>();
            }
            registrationHeaders.Add(ntpHeaderName, serverTime.ToString());

            var installDetail = await CentralDataStore.GetInstallDetailsAsync();
            var buildNumber = installDetail.Build;
            // The gateway API key is selected by the installed build number and sent under apiKey.
            string APIKey = _registrationKeyProvider.GetSatdGatewayApiKey(buildNumber);

            const string apiKeyHeader = "apiKey";
            registrationHeaders.Add(apiKeyHeader, APIKey);

            const string symKeySupportedHeader = "symKeySupportedVersion";
            registrationHeaders.Add(symKeySupportedHeader, "Y");

            const string authTokenHeaderName = "authToken";
            // The signature from the old key is sent with an "SGN " prefix.
            registrationHeaders.Add(authTokenHeaderName, $"SGN {authToken}");

            const string authMsgHeaderName = "authMsg";
            registrationHeaders.Add(authMsgHeaderName, encodedAuthMessage);

            const string locale = "DeviceLocation";
            var lcid = CultureInfo.CurrentCulture.ToLcid();
            registrationHeaders.Add(locale, lcid);
            return registrationHeaders;
        }

        /// <summary>
        /// The GetIdentityChangeDtoAsync.
        /// </summary>
        /// <param name="rsaKeyValueXml">The rsaKeyValueXml<see cref="string"/>.</param>
        /// <param name="registrationId">The registrationId<see cref="string"/>.</param>
        /// <returns>The <see cref="Task{IdentityChangeDto}"/>.</returns>
        private async Task<IdentityChangeDto> GetIdentityChangeDtoAsync(string rsaKeyValueXml, string registrationId)
        {
            // Type and SubClientType are fixed constants in the body, independent of the stored
            // sub client type that goes into the common request headers.
            IdentityChangeDto registrationDto = new IdentityChangeDto()
            {
                Type = "SAAGENT",
                SubClientType = "COMMERCIAL",
            };
            var deviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
            // A missing version becomes an empty string; the locale is the UI culture name, such
            // as "en-US".
            registrationDto.Version = deviceDetails.Version ?? string.Empty;
            registrationDto.Locale = CultureInfo.CurrentUICulture.Name;

            // Only the exponent and modulus of the new pair, its public components, go into the
            // body; the private parameters stay in the local XML.
            string exponent = _certificateUtility.GetExponent(rsaKeyValueXml);
            string modulus = _certificateUtility.GetModulus(rsaKeyValueXml);

            registrationDto.Device = new DeviceDto()
            {
                ServiceTag = deviceDetails.ServiceTag,
                Type = deviceDetails.Model,
                OperatingSystem = deviceDetails.OperatingSystem,
                DeviceKey = new DeviceKeyDto()
                {
                    Exponent = exponent,
                    Modulus = modulus
                }
            };

            // The stored registration id ties the new key to the existing registration.
            registrationDto.RegistrationId = registrationId;
            return registrationDto;
        }
    }
}
