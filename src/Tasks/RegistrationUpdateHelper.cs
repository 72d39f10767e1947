/*
 * Sends a PATCH that updates an existing registration with current device details, then stores the
 * returned registration and connection data. RegistrationUpdate checks the asset domain and TPM
 * status first. It builds the headers (optional TPM headers, bearer access token, build-based API
 * key, locale, source type) before the payload, which comes from stored device and registration
 * details, and then calls the inherited TPM-aware response method. Any failure, including an
 * exception, yields null, and errorCode carries the server error when the request got that far. On
 * success it saves the connection string, the registration ID and the host name that was sent.
 */
using Torritix.Client.Framework.Interfaces;
using System;
using System.Collections.Generic;
using System.Globalization;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    public class RegistrationUpdateHelper : TpmRegistrationHelperBase, IRegistrationUpdateHelper
    {
        ILogger _logger = LogManager.GetLogger(typeof(RegistrationUpdateHelper));
        private readonly ICertificateUtility _certificateUtility;
        private readonly IRegistrationKeyProvider _registrationKeyProvider;
        private readonly IRegistrationLoggerUtility _registrationUtility;
        /// <summary>
        /// Resolves the plugin through RegistrationManager.Agent on each access instead of using an
        /// agent captured at construction.
        /// </summary>
        private IMyAccount MyAccount
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        public RegistrationUpdateHelper(IPluginResolver pluginResolver,
                                ICertificateUtility certificateUtility,
                                IRegistrationUrlRegistry urlRegistry,
                                IRestClient restClient,
                                IRegistrationKeyProvider registrationKeyProvider,
                                IRegistrationLoggerUtility registrationUtility,
                                IAesGcmEncryptionDecryption aesGcmEncryptionDecryption) : base(pluginResolver, urlRegistry, restClient, aesGcmEncryptionDecryption)
        {
            _certificateUtility = certificateUtility;
            _registrationKeyProvider = registrationKeyProvider;
            _registrationUtility = registrationUtility;
        }

        /// <summary>
        /// To perform registration update
        /// </summary>
        public ClientDto RegistrationUpdate(out string errorCode)
        {
            // errorCode starts empty, so every early return before the REST call leaves it empty;
            // a non-empty value can only come from the response call.
            errorCode = string.Empty;

            // Unlike NewRegistration, exceptions are caught and logged here and turn into a null
            // result.
            try
            {
                _logger.Info($"Registration Update.");

                // Get the assest url from registry
                string assetUrl = _registrationUrlRegistry.AssetRegistrationUrl;

                if (!_certificateUtility.ValidateDomain(assetUrl))
                {
                    _logger.Error($"Invalid Domain for Registration Update.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.InvalidDomain);
                    return null;
                }
                var (isTpmRegistrationDone, isTpmRegEnabled) = TpmHelper.CheckTpmStatusAsync().GetAsyncResult();
                // The attempt is aborted only when TPM registration is enabled but not completed;
                // otherwise it goes ahead, with TPM headers only if registration is done.
                if (isTpmRegistrationDone == false && isTpmRegEnabled)
                {
                    _logger.Info("Aborting Register as TPM registration failed and retry is set");
                    return null;
                }

                // Header params
                var requestHeaders = GetRegistrationRequestHeaders(isTpmRegistrationDone, out var isTpmSignSuccess);
                if (requestHeaders.Count == 0)
                {
                    _logger.Error($"Failed to get request headers.");
                    return null;
                }

                //Register update request payload
                ClientDto registerUpdateDto = GetRegistrationUpdateDto();
                // Null when no RegistrationId is stored, so an update is only sent for a device
                // that already has registration details.
                if (registerUpdateDto == null)
                {
                    _logger.Error("No Request Body. Failed to do Registration Update.");
                    return null;
                }

                _logger.Info($">>Registration Update | REST.");
                var registerResponse = GetTpmRegistrationResponse(isTpmSignSuccess, EHttpRestVerb.PATCH, requestHeaders, registerUpdateDto, out errorCode);
                _logger.Info($"<<Registration Update | REST.");

                // errorCode is set by the response call; any non-empty value counts as failure
                // even when a response object exists.
                if (registerResponse == null || !string.IsNullOrEmpty(errorCode))
                {
                    _logger.Error("Failed to perform RegistrationUpdate.");
                    _registrationUtility.LogRegistryInfo(new RegistrationStatus() { Code = errorCode });
                    return null;
                }


                //If EnableConnectivity is true, then ConnectionString returned from response should not be empty
                if (registerUpdateDto.EnableConnectivity)
                {
                    if (string.IsNullOrEmpty(registerResponse.Device?.Provisioning?.ConnectionString))
                    {
                        _logger.Error("No connection string received.");
                        _registrationUtility.LogRegistryInfo(RegistrationConstants.MissingConnectionString);
                        return null;
                    }
                }

                _logger.Info("Received response from server for update version");
                string connectionString = registerResponse.Device?.Provisioning?.ConnectionString;

                // The saved record marks the registration as successful and not anonymous, with
                // the ID the server returned.
                RegisterResponse newRegisterResponse = new RegisterResponse()
                {
                    ConnectionString = connectionString,
                    RegistrationId = registerResponse.RegistrationId,
                    IsSuccess = true,
                    IsAnonymousRegistration = false,
                };

                CentralDataStore.SaveRegistrationDetailsAsync(newRegisterResponse).GetAsyncResult();
                // Stores the same host name that was sent in the payload, as set at the end of
                // GetRegistrationUpdateDto.
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.HostName, registerUpdateDto.Device?.HostName).GetAsyncResult();

                return registerResponse;
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred while performing Registration Update : " + ex.Message);
                return null;
            }
        }

        protected override string GetDefaultSourceType()
        {
            return ESourceType.Torritix.ToString();
        }

        /// <summary>
        /// This method is used to construct the request for registration update.
        /// </summary>
        /// <returns></returns>
        private ClientDto GetRegistrationUpdateDto()
        {
            ClientDto registerUpdateRequest = new ClientDto();
            registerUpdateRequest.Type = "SAAGENT";
            registerUpdateRequest.SubClientType = "COMMERCIAL";
            registerUpdateRequest.IsCommercial = GetIsCommercialFlag();

            var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
            registerUpdateRequest.Version = deviceDetails.Version ?? string.Empty;

            registerUpdateRequest.Locale = deviceDetails.OSLocale;

            var systemId = deviceDetails.SystemId?.PadLeft(4, '0');

            //Add device details
            registerUpdateRequest.Device = new DeviceDto()
            {
                ServiceTag = deviceDetails.ServiceTag,
                Type = deviceDetails.SystemType,
                OperatingSystem = deviceDetails.OperatingSystem,
                OsVersion = deviceDetails.OSVersion,
                Make = deviceDetails.Platform,
                Language = CultureInfo.CurrentCulture.Name.ToLower(),
                DeviceSKU = systemId
            };

            //validate RegistrationId
            var registrationDetails = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();
            if (string.IsNullOrEmpty(registrationDetails?.RegistrationId))
            {
                _logger.Error("Registration Details are not found.");
                return null;
            }
            registerUpdateRequest.RegistrationId = registrationDetails.RegistrationId;

            // When a connection string is stored, EnableConnectivity keeps its default value.
            if (string.IsNullOrEmpty(registrationDetails.ConnectionString))
            {
                _logger.Warning($"ConnectionString is not found. Setting EnableConnectivity=TRUE");
                registerUpdateRequest.EnableConnectivity = true;
            }

            // Set only after the RegistrationId check passes; RegistrationUpdate later saves this
            // value as the HostName app setting.
            registerUpdateRequest.Device.HostName = deviceDetails.GetHostNameByPii("TOKEN");

            return registerUpdateRequest;
        }

        /// <summary>
        /// To get the request headers needed for registration update
        /// </summary>
        protected override Dictionary<string, string> GetRegistrationRequestHeaders(bool isTpmRegistrationDone, out bool isTpmSignSuccess)
        {
            var requestHeaders = new Dictionary<string, string>();
            isTpmSignSuccess = false;

            if (isTpmRegistrationDone)
            {
                var serviceTag = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult()?.ServiceTag;
                isTpmSignSuccess = PopulateTpmHeaders(serviceTag, requestHeaders);
            }

            // populate the JWT value
            var accessToken = MyAccount.GetAccessTokenAsync().GetAsyncResult();
            // An empty dictionary is the failure signal to RegistrationUpdate, and any TPM headers
            // already added are dropped with it.
            if (string.IsNullOrEmpty(accessToken))
            {
                _logger.Error("Failed to get a valid JWT.");
                _registrationUtility.LogRegistryInfo(RegistrationConstants.JwtCallFailure);
                return new Dictionary<string, string>();
            }
            requestHeaders.Add("Authorization", "Bearer " + accessToken);

            //Get Build Number
            string build = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult().Build;
            // The API key is obtained by passing the installed build number, as in the new
            // registration headers.
            string authToken = _registrationKeyProvider.GetSasGatewayApiKey(build);
            requestHeaders.Add("AuthToken", authToken);

            // Populate the device location
            var userRegion = CultureInfo.CurrentCulture;
            var deviceLocation = userRegion.ToLcid();
            requestHeaders.Add("deviceLocation", deviceLocation);

            //Populate source type
            requestHeaders.Add("SourceType", GetSourceType());

            return requestHeaders;
        }
    }
}
