/*
 * Builds and sends the agent's registration requests for consumer devices. Register and
 * UpdateContacts first check TPM status and stop when registration is not done but a retry is
 * pending. Otherwise they assemble a ClientDto from stored device, install and registration data
 * plus contacts, and send it with registration headers through GetTpmRegistrationResponse.
 * UpdateVersion reuses UpdateContacts with the stored contacts, substituting a placeholder contact
 * when no primary contact exists, and saves the returned registration details. The other public
 * calls fetch assets, contacts or a connect passcode with GET requests that join endpoint-specific
 * key headers to the common ClientVersion, SubClientType and DeviceID headers. Each header builder
 * reads install details from the central data store again on every call.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// Implements IRegistrationHelper on top of TpmRegistrationHelperBase. Its own state is limited
    /// to the injected services, and all device, install and registration data is read from the
    /// central data store at call time.
    /// </summary>
    public class MyAccountRegistrationHelper : TpmRegistrationHelperBase, IRegistrationHelper
    {
        #region Private Members

        /// <summary>
        /// Instance members
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(MyAccountRegistrationHelper));
        /// <summary>
        /// Supplies the per-endpoint key values. Most lookups pass the install Build string, which
        /// is null when install details are missing.
        /// </summary>
        private readonly IRegistrationKeyProvider _registrationKeyProvider;
        /// <summary>
        /// Used as the first and last name of the placeholder contact, and as the ProviderType sent
        /// when no access token is present.
        /// </summary>
        private const string ANONYMOUS = "Anonymous";

        #endregion


        #region Private Properties

        /// <summary>
        /// Property to get the MyAccount instance from Plugin resolver
        /// </summary>
        private IMyAccount MyAccount => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(IMyAccount)) as IMyAccount;
        #endregion


        #region Constructor

        /// <summary>
        /// Only the key provider is kept here; the other services go to the base constructor.
        /// </summary>
        public MyAccountRegistrationHelper(IRestClient restClient,
            Config.IRegistrationUrlRegistry registrationUrlRegistry,
            IPluginResolver pluginResolver, IRegistrationKeyProvider registrationKeyProvider,
            IAesGcmEncryptionDecryption aesGcmEncryptionDecryption)
            : base(pluginResolver, registrationUrlRegistry, restClient, aesGcmEncryptionDecryption)
        {
            _registrationKeyProvider = registrationKeyProvider;
        }
        #endregion


        #region IRegistrationHelper

        /// <summary>
        /// Resolves the MyAccount plugin through the plugin resolver on each call and returns its
        /// token synchronously through GetAsyncResult.
        /// </summary>
        public string GetAccessToken()
        {
            return MyAccount.GetAccessTokenAsync().GetAsyncResult();
        }

        /// <summary>
        /// Returns null when TPM registration failed with a retry pending, or when the server call
        /// gives no response or an error code; otherwise returns the server's ClientDto. IsForce is
        /// passed only to the TPM status check, and IsAnonymous on the request is not read here.
        /// </summary>
        public ClientDto Register(RegisterRequest registerRequest)
        {
            //Reset Sequence signing on retry or AgentUpdate
            (bool isTpmRegistrationDone, bool isTpmRetry) = TpmHelper.CheckTpmStatusAsync(registerRequest.IsForce).GetAsyncResult();

            // Both flags matter. Not done with no retry falls through and registers without TPM
            // headers, while not done with retry set stops before any request is built.
            if (!isTpmRegistrationDone && isTpmRetry)
            {
                _logger.Info("Aborting Register as TPM registration failed and retry is set");
                return null;
            }

            DeviceDetails deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();

            // GetClientRequest sets RegistrationId to empty, so Register sends no existing
            // registration id.
            ClientDto clientDto = GetClientRequest(registerRequest.PrimaryContact, registerRequest.SecondaryContact, deviceDetails,
                registerRequest.AccessToken);

            //Get Common Headers
            Dictionary<string, string> headers = GetRegistrationRequestHeaders(isTpmRegistrationDone, out bool isTpmSignSuccess);

            //Get registration response from agent registration endpoints
            ClientDto clientResponse = GetTpmRegistrationResponse(isTpmSignSuccess, EHttpRestVerb.Post, headers, clientDto, out string errorCode);

            // A response that carries an error code counts as a failure even when a body was
            // returned.
            if (clientResponse is null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Error($"Failed to Register. Error : {errorCode}");
                return null;
            }

            return clientResponse;
        }

        /// <summary>
        /// Builds the asset URL from the service tag with retailInfo=true; for tag ABC123 the query
        /// is ?serviceTag=ABC123&amp;retailInfo=true.
        /// </summary>
        public List<AssetResponse> GetAssetDeviceDetails(DeviceDetails deviceDetails)
        {
            _logger.Info("Get Asset Device Details is not supported in Commercial.");
            string assetDetailUrl = _registrationUrlRegistry.AssetDetailUrl + "?serviceTag=" + deviceDetails.ServiceTag + "&retailInfo=true";
            Dictionary<string, string> headers = GetAssetDeviceDetailsHeaders();
            Dictionary<string, string> commonHeaders = GetCommonHeaderDetails();
            List<AssetResponse> assetResponse = _restClient.GetResponse<List<AssetResponse>>(assetDetailUrl, headers, commonHeaders, out string errorCode);
            // Unlike Register, a failure is only logged, and the caller receives whatever the
            // client returned, possibly null.
            if (assetResponse is null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Error($"Failed to get asset details. Error Code : {errorCode}");
            }
            return assetResponse;
        }

        /// <summary>
        /// Sends a GET to the contact URL with type=SAAGENT. The access token goes in the
        /// accessToken header rather than the query. A failure is logged as a warning and the
        /// possibly null response is returned.
        /// </summary>
        public ClientDto GetContactDetails(string accessToken)
        {
            _logger.Info("Get Contact Details.");
            Dictionary<string, string> headers = GetContactDetailsHeaders(accessToken);
            string contactUrl = _registrationUrlRegistry.GetContactUrl + "?type=SAAGENT";
            Dictionary<string, string> commonHeaders = GetCommonHeaderDetails();
            ClientDto contactResponse = _restClient.GetResponse<ClientDto>(contactUrl, headers, commonHeaders, out string errorCode);
            if (contactResponse is null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Warning($"Failed to get contact details | Error Code : {errorCode}");
            }
            return contactResponse;
        }

        /// <summary>
        /// errorCode is set to empty first, so the early TPM abort returns null with an empty error
        /// code.
        /// </summary>
        public ClientDto UpdateContacts(Customer contacts, RegisterResponse registrationDetails,
            DeviceDetails deviceDetails, string accessToken, bool isAnonymousToActualUpdate, bool isForce, out string errorCode)
        {
            errorCode = string.Empty;

            (bool isTpmRegistrationDone, bool isTpmRetry) = TpmHelper.CheckTpmStatusAsync(isForce).GetAsyncResult();

            if (!isTpmRegistrationDone && isTpmRetry)
            {
                _logger.Info("Aborting UpdateContacts as TPM registration failed and retry is set");
                return null;
            }

            Dictionary<string, string> headers = GetRegistrationRequestHeaders(isTpmRegistrationDone, out bool isTpmSignSuccess);

            // Contacts are first rebuilt through GetCustomer with the stored secret and supported
            // languages, and only the rebuilt contacts go into the request.
            Customer clientRequest = GetCustomer(contacts.PrimaryContact, contacts.SecondaryContact, deviceDetails);

            ClientDto registrationRequest = GetClientRequest(clientRequest.PrimaryContact, clientRequest.SecondaryContact, deviceDetails, accessToken);
            // When switching from an anonymous to a real registration, the id is cleared and
            // GetHttpRestVerb picks POST. In every other case the stored id is sent with PUT.
            registrationRequest.RegistrationId = isAnonymousToActualUpdate ? string.Empty : registrationDetails.RegistrationId;

            // GetClientRequest has already set EnableConnectivity from the stored connection
            // string. This check uses the passed registrationDetails and can only turn the flag
            // on.
            if (string.IsNullOrEmpty(registrationDetails.ConnectionString))
            {
                registrationRequest.EnableConnectivity = true;
            }

            // Overrides the value GetClientRequest took from SubscribeToEmail, so EmailOptIn is
            // true only for the anonymous-to-actual case.
            registrationRequest.EmailOptIn = isAnonymousToActualUpdate;
            EHttpRestVerb method = GetHttpRestVerb(isAnonymousToActualUpdate);

            // On failure the error is logged, and the possibly null response is returned along
            // with errorCode.
            ClientDto clientResponse = GetTpmRegistrationResponse(isTpmSignSuccess, method, headers, registrationRequest, out errorCode);

            if (clientResponse is null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Error($"Failed to update contacts | Error Code : {errorCode} ");
            }

            return clientResponse;
        }

        /// <summary>
        /// Registers with the placeholder contact and no access token, so GetClientRequest sets
        /// ProviderType to Anonymous; IsForce stays false.
        /// </summary>
        public ClientDto RegisterAnonymous()
        {
            RegisterRequest registerRequest = new RegisterRequest
            {
                IsAnonymous = true,
                PrimaryContact = GetAnonymousContact(),
            };
            var response = Register(registerRequest);
            if (response is null)
            {
                _logger.Error("Failed to do anonymous registration.");
            }
            return response;
        }


        /// <summary>
        /// The caller supplies the full URL. Headers use connect-specific keys plus the caller's
        /// token, and a failure is logged while the possibly null response is still returned.
        /// </summary>
        public TorritixConnectResponse GetTorritixConnectPasscode(string torritixConnectUrl, string authToken)
        {
            Dictionary<string, string> headers = GetTorritixConnectHeader(authToken);
            Dictionary<string, string> commonHeaders = GetCommonHeaderDetails();
            TorritixConnectResponse torritixConnectResponse = _restClient.GetResponse<TorritixConnectResponse>(torritixConnectUrl, headers, commonHeaders, out string errorCode);
            if (torritixConnectResponse is null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Error($"Failed to get Torritix Connect Pass-code | Error Code : {errorCode}");
            }
            return torritixConnectResponse;
        }

        /// <summary>
        /// Re-sends the stored registration with current install data through UpdateContacts. On
        /// success it saves the returned registration id and connection string.
        /// </summary>
        public ClientDto UpdateVersion(out string errorCode)
        {
            _logger.Info("Update Version.");
            errorCode = string.Empty;
            string currentUserAccessToken = GetAccessToken();
            DeviceDetails deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();

            // Without a service tag nothing is sent, and errorCode stays empty.
            if (string.IsNullOrEmpty(deviceDetails.ServiceTag))
            {
                _logger.Error("ServiceTag is Empty while updating version to server");
                return null;
            }

            List<CustomerContact> contactDetails = CentralDataStore.GetContactDetailsAsync().GetAsyncResult();

            // List.Find returns null when no contact of a type is stored, so either contact may be
            // null here.
            Customer customerToUpdateVersion = new Customer()
            {
                PrimaryContact = contactDetails.Find(x => x.ContactType == EContactType.PrimaryContact),
                SecondaryContact = contactDetails.Find(x => x.ContactType == EContactType.SecondaryContact),
                Company = deviceDetails.Company,
                CountryISO = deviceDetails.Country
            };

            // Records whether real contact data exists. It drives both the anonymous-to-actual
            // decision and the IsAnonymousRegistration flag saved afterwards.
            bool hasPrimaryContact = true;
            if (customerToUpdateVersion.PrimaryContact is null)
            {
                customerToUpdateVersion.PrimaryContact = GetAnonymousContact();
                hasPrimaryContact = false;
            }

            RegisterResponse registrationDetails = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();
            // Example: a stored anonymous registration plus a stored primary contact gives true,
            // so UpdateContacts clears the id and POSTs. With no primary contact the result is
            // false, and a PUT goes out with the placeholder contact.
            bool isAnonymousToActualUpdate = (registrationDetails.IsAnonymousRegistration) && hasPrimaryContact;

            ClientDto clientresponse = UpdateContacts(customerToUpdateVersion, registrationDetails, deviceDetails, currentUserAccessToken, isAnonymousToActualUpdate, isForce: false, out errorCode);

            if (clientresponse is not null && string.IsNullOrEmpty(errorCode))
            {
                _logger.Info("Received response from server for update contacts");
                // An empty connection string in the response keeps the stored one, so a successful
                // update does not erase an existing connection string.
                var connectionString = clientresponse.Device?.Provisioning?.ConnectionString;
                RegisterResponse registerInfo = new RegisterResponse()
                {
                    ConnectionString = string.IsNullOrEmpty(connectionString) ? registrationDetails.ConnectionString : connectionString,
                    RegistrationId = clientresponse.RegistrationId,
                    IsSuccess = true,
                    IsAnonymousRegistration = !hasPrimaryContact
                };
                // Saved only when the response is non-null with no error code; on failure the
                // stored registration details stay unchanged.
                CentralDataStore.SaveRegistrationDetailsAsync(registerInfo).ConfigureAwait(false).GetAwaiter().GetResult();
            }
            else
            {
                _logger.Info("Server response is null for update contacts");
            }
            return clientresponse;
        }

        /// <summary>
        /// Both subscription methods do nothing but write a debug log.
        /// </summary>
        public void SubscribeToAgentRegistrationEvents()
        {
            _logger.Debug("No Subscriptions available for consumer.");
            return;
        }

        public void UnsubscribeToAgentRegistrationEvents()
        {
            _logger.Debug("No Subscriptions available for consumer to unsubscribe.");
            return;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Method to get the Client Request Data.
        /// </summary>
        /// <param name="primaryContact">Contact information.</param>
        /// <param name="deviceDetails">Device details.</param>
        /// <returns>Returns Client Request Data</returns>
        private ClientDto GetClientRequest(CustomerContact primaryContact, CustomerContact secondaryContact, DeviceDetails deviceDetails,
            string accessToken)
        {
            // Install and stored registration details are read on each call. Version comes from
            // install details, and EnableConnectivity is true when no connection string is stored
            // yet.
            InstallDetails installDetail = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
            RegisterResponse registrationResponse = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();
            ClientDto clientDto = new ClientDto
            {
                RegistrationId = string.Empty,
                Type = "SAAGENT",
                SubClientType = "CONSUMER",
                Hostname = deviceDetails.DeviceName,
                IpAddress = NetworkUtility.GetIpAddress(),
                Version = installDetail.Version,
                CompanyName = deviceDetails.Company,
                CountryCodeISO = primaryContact?.GetCountryDetails(false),
                EmailOptIn = primaryContact?.SubscribeToEmail == true,
                IdmAccessToken = accessToken,
                PrimaryContact = primaryContact?.ToContactDto(),
                SecondaryContact = secondaryContact?.ToContactDto(),
                Shipping = primaryContact?.ToShippingDetailsDto(secondaryContact),
                Device = deviceDetails.ToDeviceDto(),
                EnableConnectivity = string.IsNullOrWhiteSpace(registrationResponse?.ConnectionString)
            };
            // A null or empty access token marks the request Anonymous, otherwise Customer.
            clientDto.ProviderType = string.IsNullOrEmpty(clientDto.IdmAccessToken) ? ANONYMOUS : "Customer";
            clientDto.IsCommercial = GetIsCommercialFlag();
            _logger.Debug($"ProviderType : {clientDto.ProviderType} | IsCommercial : {clientDto.IsCommercial}");
            return clientDto;
        }

        /// <summary>
        /// Rebuilds the contacts through GetCustomerContact with the value stored under
        /// EAppSetting.CentralKeyGuid and the supported language list. The secondary contact is
        /// dropped unless it has a first name. The company comes from the primary contact when one
        /// is present, otherwise from the device.
        /// </summary>
        private Customer GetCustomer(CustomerContact primaryContact, CustomerContact secondaryContact, DeviceDetails deviceDetails)
        {
            var secrectData = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.CentralKeyGuid).GetAsyncResult();
            var supportedLanguageList = CentralDataStore.GetSupportedLanguagesAsync().GetAsyncResult();
            var customer = new Customer
            {
                Company = primaryContact is not null ? primaryContact.CompanyName : deviceDetails.Company,
                CountryISO = primaryContact.GetCountryDetails(false),
                PrimaryContact = primaryContact.GetCustomerContact(secrectData, supportedLanguageList),
                SecondaryContact = secondaryContact is not null && !string.IsNullOrEmpty(secondaryContact.FirstName) ?
                                   secondaryContact.GetCustomerContact(secrectData, supportedLanguageList) : null
            };
            return customer;
        }
        /// <summary>
        /// Headers for the connect passcode request: two keys chosen by build string, the caller's
        /// token and the install Version.
        /// </summary>
        private Dictionary<string, string> GetTorritixConnectHeader(string accessToken)
        {
            InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
            string clientVersion = installDetails?.Build;
            return new Dictionary<string, string>{
                                { "apikey", _registrationKeyProvider.GetTorritixConnectETorritixApiKey(clientVersion) },
                                { "SupportAssist-API-Key", _registrationKeyProvider.GetTorritixConnectApiKey(clientVersion) },
                                { "accessToken", accessToken },
                                { "clientVersion", installDetails.Version }
                            };
        }

        /// <summary>
        /// Same header shape as the connect request, but with the contact keys.
        /// </summary>
        private Dictionary<string, string> GetContactDetailsHeaders(string accessToken)
        {
            InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
            string clientVersion = installDetails?.Build;
            string apiKey = _registrationKeyProvider.GetContactsEApiKey(clientVersion);
            string saApiKey = _registrationKeyProvider.GetContactsAccessCard(clientVersion);
            return new Dictionary<string, string>{
                                { "apikey", apiKey },
                                { "SupportAssist-API-Key", saApiKey },
                                { "accessToken", accessToken },
                                { "clientVersion", installDetails.Version }
                            };
        }

        /// <summary>
        /// Asset headers carry no access token and send the install version under "version" rather
        /// than "clientVersion".
        /// </summary>
        private Dictionary<string, string> GetAssetDeviceDetailsHeaders()
        {
            InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
            string clientVersion = installDetails?.Build;
            return new Dictionary<string, string>{
                                { "apikey", _registrationKeyProvider.GetAssetETorritixApiKey(clientVersion) },
                                { "SupportAssist-API-Key", _registrationKeyProvider.GetAssetGeneratedKey(clientVersion) },
                                { "version", installDetails?.Version }
                            };
        }

        /// <summary>
        /// Overriding default source type for Agent
        /// </summary>
        /// <returns></returns>
        protected override string GetDefaultSourceType()
        {
            // Manual is reported as the default source type consulted by GetSourceType when
            // registration headers are built.
            return ESourceType.Manual.ToString();
        }

        /// <summary>
        /// Method to populate the Headers.
        /// </summary>
        /// <param name="isTpmRegistrationDone">Tells if tpm signing is enabled or not</param>

        /// <returns>Returns headers.</returns>
        protected override Dictionary<string, string> GetRegistrationRequestHeaders(bool isTpmRegistrationDone, out bool isTpmSignSuccess)
        {
            // The dictionary is created before the try, so a failure part-way returns the headers
            // added so far instead of throwing, and isTpmSignSuccess stays false in that case.
            Dictionary<string, string> registrationDataCollection = new Dictionary<string, string>();
            isTpmSignSuccess = false;
            try
            {
                // Headers are added in the order DeviceLocation, SourceType, AuthToken, then any
                // TPM headers; Add throws on a duplicate key, which the catch below absorbs.
                string localeInHex = CultureInfo.CurrentCulture.ToLcid();
                registrationDataCollection.Add("DeviceLocation", localeInHex);
                registrationDataCollection.Add("SourceType", GetSourceType());

                var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                string buildVersion = installDetails?.Build;
                string eApiKey = _registrationKeyProvider.GetRegistrationEapiKey(buildVersion);
                registrationDataCollection.Add("AuthToken", eApiKey);
                // TPM headers are added only when TPM registration is done. PopulateTpmHeaders
                // reports whether signing succeeded, and callers pass that result to
                // GetTpmRegistrationResponse.
                if (isTpmRegistrationDone)
                {
                    var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
                    string serviceTag = deviceDetails?.ServiceTag;
                    isTpmSignSuccess = PopulateTpmHeaders(serviceTag, registrationDataCollection);
                }
                return registrationDataCollection;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred while getting request header details: {ex.Message}");
                return registrationDataCollection;
            }
        }

        /// <summary>
        /// Placeholder contact used for anonymous registration, and by UpdateVersion when no
        /// primary contact is stored; it does not opt in to email.
        /// </summary>
        private static CustomerContact GetAnonymousContact()
        {
            return new CustomerContact
            {
                FirstName = ANONYMOUS,
                LastName = ANONYMOUS,
                Email = "anonymous@anonymous.com",
                PrimaryNumber = "9999999999",
                PreferedLanguage = "en-US",
                SubscribeToEmail = false
            };
        }
        /// <summary>
        /// POST for the anonymous-to-actual switch, PUT for every other contact update.
        /// </summary>
        private static EHttpRestVerb GetHttpRestVerb(bool isAnonymousToActualUpdate)
        {
            return isAnonymousToActualUpdate ? EHttpRestVerb.Post : EHttpRestVerb.Put;
        }

        /// <summary>
        /// Method to get common header object in which every information is common when calling any Api like clientVersion, deviceId, SubClinetType
        /// </summary>
        /// <returns>returns Common header Dictionary</returns>
        private Dictionary<string, string> GetCommonHeaderDetails()
        {
            // Values are read fresh from the data store on each call; DeviceID is null when device
            // details are missing.
            InstallDetails installDetail = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            string serviceTag = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;
            Dictionary<string, string> headers = new Dictionary<string, string>{
                { "ClientVersion", installDetail.Version },
                { "SubClientType", CentralDataStore.GetSubClientTypeAsync().GetAsyncResult().ToString() },
                { "DeviceID", serviceTag }
                            };
            return headers;
        }
        #endregion
    }
}
