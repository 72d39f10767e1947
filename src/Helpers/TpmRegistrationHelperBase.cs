/*
 * Shared registration and deregistration logic against the asset registration URL, where requests
 * may be authenticated with TPM-signed headers and the response secrets come back TPM-encrypted.
 * Subclasses supply the request headers and a default source type. The TPM helper, central data
 * store and file upload services are looked up through the plugin resolver on every property
 * access rather than held in fields. GetTpmRegistrationResponse sends the request and, on a TPM
 * error code or a failed response decryption, resends unsigned when the verb is PUT and uploads
 * TPM failure debug logs. DeRegister checks TPM state, builds headers and a body from stored
 * registration and device details, and issues a DELETE.
 */
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System.Text.Json;
using ILogger = Torritix.SupportAssist.Client.Logger.ILogger;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// Base class with common registration logic for TPM handling, shared across registration and deregistration helpers
    /// </summary>
    public abstract class TpmRegistrationHelperBase
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TpmRegistrationHelperBase));

        protected readonly IRestClient _restClient;
        protected readonly IPluginResolver _pluginResolver;
        protected readonly IRegistrationUrlRegistry _registrationUrlRegistry;
        protected readonly IAesGcmEncryptionDecryption _aesGcmEncryptDecrypt;
        /// <summary>
        /// Caches the commercial flag once a lookup succeeds; null means not yet computed, and
        /// failed lookups leave it null so a later call tries again.
        /// </summary>
        private bool? _isCommercial;
        /// <summary>
        /// Each access asks the resolver again; the as cast yields null if the plugin is missing or
        /// of another type, and the null-forgiving uses below then throw.
        /// </summary>
        protected ITpmHelper? TpmHelper => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(ITpmHelper)) as ITpmHelper;
        protected ICentralDataStore? CentralDataStore => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
        protected IFileUpload? FileUpload => _pluginResolver.GetInternalPlugin(RegistrationManager.Agent, typeof(IFileUpload)) as IFileUpload;

        protected TpmRegistrationHelperBase(IPluginResolver pluginResolver, IRegistrationUrlRegistry registrationUrlRegistry, IRestClient restClient, IAesGcmEncryptionDecryption aesGcmEncryptionDecryption)
        {
            _restClient = restClient;
            _pluginResolver = pluginResolver;
            _registrationUrlRegistry = registrationUrlRegistry;
            _aesGcmEncryptDecrypt = aesGcmEncryptionDecryption;
        }

        /// <summary>
        /// Gets registration request headers.
        /// </summary>
        protected abstract Dictionary<string, string> GetRegistrationRequestHeaders(bool isTpmRegistrationDone, out bool isTpmSignSuccess);

        /// <summary>
        /// Gets the default source type.
        /// </summary>
        protected abstract string GetDefaultSourceType();

        /// <summary>
        /// Sends registration request to the backend and handles TPM-based retries on error.
        /// </summary>
        protected ClientDto? GetTpmRegistrationResponse(bool isTpmSigned, EHttpRestVerb restVerb, Dictionary<string, string> requestHeaders, ClientDto requestBodyDto, out string errorCode)
        {
            // A PUT counts as a forced registration, the only case allowed to fall back to an
            // unsigned retry.
            var isForce = restVerb == EHttpRestVerb.PUT;
            var installDetails = CentralDataStore!.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var deviceDetails = CentralDataStore?.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var subClientType = CentralDataStore!.GetSubClientTypeAsync().GetAsyncResult();

            // Sent alongside the caller's headers; values can be null when install or device
            // details are missing.
            Dictionary<string, string> clientHeaders = new Dictionary<string, string>
            {
                { "ClientVersion", installDetails?.Version},
                { "SubClientType", subClientType.ToString() },
                { "DeviceID", deviceDetails?.ServiceTag}
            };

            // The error code from this first attempt decides which recovery steps below run.
            ClientDto? response = _restClient.PerformAction<ClientDto, ClientDto>(restVerb, _registrationUrlRegistry.AssetRegistrationUrl, requestHeaders, requestBodyDto, clientHeaders, out errorCode);

            if (IsTpmBasedError(errorCode))
            {
                _logger.Error($"Failed to do TPM based registration | Force : {isForce} | Error Code :{errorCode}, Retrying.");
                if (isForce)
                {
                    // Turns TPM off, rebuilds unsigned headers and resends; isTpmSigned is
                    // refreshed from the new headers so the decryption check below reflects this
                    // second attempt.
                    TpmHelper!.DisableTpmStatusAsync().GetAsyncResult(false);
                    requestHeaders = GetRegistrationRequestHeaders(false, out isTpmSigned);
                    response = _restClient.PerformAction<ClientDto, ClientDto>(restVerb, _registrationUrlRegistry.AssetRegistrationUrl, requestHeaders, requestBodyDto, clientHeaders, out errorCode);
                }
                else
                {
                    // Without force there is no resend: certain codes trigger TPM re-registration
                    // and the caller gets the failed response and error code.
                    ReRegisterTpmIfRequired(errorCode);
                }

                // Debug logs are uploaded whether or not the retry succeeded.
                FileUpload!.UploadTpmFailureDebugLogsAsync().GetAsyncResult(false);
            }

            if (IsTpmDecryptionRequired(isTpmSigned, response, errorCode))
            {
                if (!DecryptRegistrationResponse(response!))
                {
                    // A response that cannot be decrypted is dropped, so a non-forced call returns
                    // null here.
                    response = null;
                    _logger.Error("Failed to decrypt registration response with TPM. Retrying.");
                    if (isForce)
                    {
                        _logger.Info($"Retrying registration without TPM | Force : {isForce}");
                        TpmHelper!.DisableTpmStatusAsync().GetAsyncResult(false);
                        // The sign result is discarded, so the retried response is never passed
                        // through decryption.
                        requestHeaders = GetRegistrationRequestHeaders(false, out _);
                        response = _restClient.PerformAction<ClientDto, ClientDto>(restVerb, _registrationUrlRegistry.AssetRegistrationUrl, requestHeaders, requestBodyDto, clientHeaders, out errorCode);
                    }

                    FileUpload!.UploadTpmFailureDebugLogsAsync().GetAsyncResult(false);
                }
            }

            return response;
        }

        /// <summary>
        /// Determines if the error code indicates a TPM-related failure.
        /// </summary>
        protected static bool IsTpmBasedError(string errorCode)
        {
            // Null or empty means the call succeeded, so it is not a TPM error.
            if (string.IsNullOrEmpty(errorCode))
                return false;

            // Case-insensitive match against the four TPM-related codes; the set is rebuilt on
            // every call.
            var errorLookUp = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
            {
                RegistrationErrorCode.TpmInvalidSignature,
                RegistrationErrorCode.TpmSignParameterMissing,
                RegistrationErrorCode.TpmDataEncryptionFailure,
                RegistrationErrorCode.TpmSignVerificationFailure
            };

            return errorLookUp.Contains(errorCode);
        }

        /// <summary>
        /// Re-registers TPM if required based on the error code returned from device registration API.
        /// </summary>
        private void ReRegisterTpmIfRequired(string errorCode)
        {
            // Only invalid-signature and encryption-failure codes trigger re-registration;
            // missing-parameter and sign-verification failures do not.
            var errorLookUp = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
            {
                RegistrationErrorCode.TpmInvalidSignature,
                RegistrationErrorCode.TpmDataEncryptionFailure
            };
            if (errorLookUp.Contains(errorCode))
            {
                _logger.Error("SignVerification or Encryption failed during provisioning API, Calling TPM Reregister");
                TpmHelper?.ReRegisterAsync().GetAsyncResult();
            }
        }

        /// <summary>
        /// Signs the registration request with TPM.
        /// </summary>
        protected bool PopulateTpmHeaders(string serviceTag, Dictionary<string, string> requestHeaders)
        {
            // The signed payload is the Unix timestamp and service tag joined by a colon, for
            // example timestamp T and tag S give "T:S"; the same timestamp is sent in the
            // TimeStamp header.
            long unixTime = DateTime.UtcNow.ToUnixTimeStamp();
            var tpmData = unixTime.ToString() + ":" + serviceTag;
            var signedData = TpmHelper!.GetSignedDataAsync(tpmData).GetAsyncResult();

            // On an empty signature nothing is added and false is returned; Dictionary.Add throws
            // if SignedTag or TimeStamp is already present, so call this once per dictionary.
            if (!string.IsNullOrEmpty(signedData))
            {
                requestHeaders.Add("SignedTag", signedData);
                requestHeaders.Add("TimeStamp", unixTime.ToString());
                _logger.Info("Registration request is succesfully signed with Tpm");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if decryption of the registration response is required.
        /// </summary>
        protected virtual bool IsTpmDecryptionRequired(bool isTpmSignSuccess, ClientDto? clientDetails, string errorCode)
        {
            // Decryption applies only when the request was signed, no error code came back, and
            // the response carries both the encrypted key and the encrypted payload.
            return isTpmSignSuccess && clientDetails != null && string.IsNullOrEmpty(errorCode) && !string.IsNullOrEmpty(clientDetails.AccessKey) && !string.IsNullOrEmpty(clientDetails.SecureData);
        }

        /// <summary>
        /// Decrypts the registration response using TPM-protected key.
        /// </summary>
        protected bool DecryptRegistrationResponse(ClientDto serverResponse)
        {
            var result = false;
            try
            {
                var cipherData = serverResponse.SecureData;
                var encryptedKey = serverResponse.AccessKey;

                // The TPM decrypts AccessKey to recover the AES-GCM key used for SecureData.
                var decryptedkey = TpmHelper!.GetDecryptedDataAsync(encryptedKey).GetAsyncResult();
                if (!string.IsNullOrEmpty(decryptedkey))
                {
                    var plainTextData = _aesGcmEncryptDecrypt.Decrypt(cipherData, decryptedkey);
                    // An empty AES-GCM result returns false without re-registering the TPM.
                    if (!string.IsNullOrEmpty(plainTextData))
                    {
                        // The plaintext is JSON holding the registration id and connection string,
                        // which are written onto the response object in place.
                        var secureData = JsonSerializer.Deserialize<SecureDataRegistrationDto>(plainTextData, JsonSerializerOptionsUtility.JsonSerializeEncoderOptions());
                        serverResponse.RegistrationId = secureData!.RegistrationId;
                        // A null Device or a null deserialization result throws here and is caught
                        // below, returning false.
                        serverResponse.Device!.Provisioning = new ProvisioningDeviceDto() { ConnectionString = secureData.ConnectionString };
                        result = true;
                        _logger.Info("Decrypt registration response success");
                    }
                }
                else
                {
                    // Only a failed key decryption triggers TPM re-registration.
                    _logger.Error("Decryption failed in provisioning API response, Calling TPM Reregister.");
                    TpmHelper!.ReRegisterAsync().GetAsyncResult();
                }

                return result;
            }
            catch (Exception ex)
            {
                // Any exception, including one from re-registration, yields false.
                _logger.Error("Error occurred while decrypting registration response : " + ex.Message);
                return result;
            }
        }

        /// <summary>
        /// Gets notes for registration request.
        /// </summary>
        protected virtual string GetNotes()
        {
            // Empty by default; subclasses may override to attach notes to the deregistration
            // body.
            return string.Empty;
        }

        /// <summary>
        /// Gets whether the project is commercial.
        /// </summary>
        protected bool GetIsCommercialFlag()
        {
            try
            {
                if (_isCommercial.HasValue)
                {
                    return _isCommercial.Value;
                }
                var installDetails = CentralDataStore!.GetInstallDetailsAsync().GetAsyncResult();
                // The project type's string form is parsed case-insensitively, so only a value
                // naming Commercial sets the flag true.
                _isCommercial = Enum.TryParse(installDetails.ProjectType.ToString(), true, out EProjectType projectTypeEnum) && projectTypeEnum == EProjectType.Commercial;
                return _isCommercial.Value;
            }
            catch (Exception ex)
            {
                // Returns false without caching, so the next call repeats the lookup.
                _logger.Error("Failed to Get IsCommercial Flag : " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// De-registers the device from server.
        /// </summary>
        public DeRegisterDto DeRegister(string accessToken, bool isTriggeredFromUI)
        {
            this._logger.Info("Deregister device.");
            var isForce = isTriggeredFromUI;
            // A UI trigger is passed as the force flag to the TPM status check.
            var (isTpmTurnedOn, skipTpmRegistration) = TpmHelper!.CheckTpmStatusAsync(isForce).GetAsyncResult();

            // Aborts only when TPM is off and the helper says to skip; TPM off without skip
            // proceeds with unsigned headers.
            if (!isTpmTurnedOn && skipTpmRegistration)
            {
                this._logger.Info("Aborting De Register as TPM registration failed and retry is set");
                return null;
            }

            var registrationId = CentralDataStore?.GetRegistrationDetailsAsync().GetAsyncResult()?.RegistrationId;

            // Deregistration needs the stored registration id; without it nothing is sent.
            if (string.IsNullOrEmpty(registrationId))
            {
                this._logger.Warning("Registration Id is not found, cannot proceed with De-Registration");
                return null;
            }

            var deviceDetails = CentralDataStore!.GetDeviceDetailsAsync().GetAsyncResult();
            // Headers are signed only when TPM is on; an empty dictionary means the subclass could
            // not build them.
            var requestHeaders = GetRegistrationRequestHeaders(isTpmTurnedOn, out _);
            if (requestHeaders.Count == 0)
            {
                this._logger.Error("Failed to get request headers for De-Registration");
                return null;
            }
            var requestBody = GetDeregistrationRequest(registrationId!, accessToken, deviceDetails);
            if (requestBody == null)
            {
                this._logger.Error("Failed to get request body for De-Registration");
                return null;
            }
            var installDetails = CentralDataStore?.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var subClientType = CentralDataStore!.GetSubClientTypeAsync().GetAsyncResult();

            Dictionary<string, string> clientHeaders = new Dictionary<string, string>
            {
                { "ClientVersion", installDetails?.Version},
                { "SubClientType", subClientType.ToString() },
                { "DeviceID", deviceDetails?.ServiceTag}
            };

            // Uses DELETE on the same asset registration URL as registration.
            DeRegisterDto response = _restClient.PerformAction<DeRegisterDto, DeRegisterDto>(EHttpRestVerb.DELETE, _registrationUrlRegistry.AssetRegistrationUrl, requestHeaders, requestBody, clientHeaders, out var errorCode);

            // Unlike registration there is no unsigned retry: TPM errors only lead to
            // re-registration for some codes and a log upload, and the response, possibly null, is
            // returned as is.
            if (response == null || !string.IsNullOrEmpty(errorCode))
            {
                this._logger.Error("Failed to De-Register. Error : " + errorCode);

                if (IsTpmBasedError(errorCode))
                {
                    this._logger.Error("Failed to do TPM based De-Registration, Error Code :" + errorCode);
                    ReRegisterTpmIfRequired(errorCode);
                    FileUpload?.UploadTpmFailureDebugLogsAsync().GetAsyncResult(false);
                }
            }
            return response;
        }

        /// <summary>
        /// Forms the De-registration request body.
        /// </summary>
        private DeRegisterDto GetDeregistrationRequest(string registrationId, string accessToken, DeviceDetails? deviceDetails)
        {
            var installDetails = CentralDataStore!.GetInstallDetailsAsync().GetAsyncResult();
            var subClientType = CentralDataStore!.GetSubClientTypeAsync().GetAsyncResult();
            // Type and statuses are fixed literals; the sub-client type is sent upper-cased.
            var deRegister = new DeRegisterDto()
            {
                Id = registrationId,
                Type = "SAAGENT",
                SubClientType = subClientType.ToString().ToUpperInvariant(),
                RegistrationStatus = "DEREGISTERED",
                IdmAccessToken = accessToken,
                Version = installDetails.Version,
                Notes = GetNotes()
            };
            // Uses the cached commercial flag once a lookup has succeeded.
            deRegister.IsCommercial = GetIsCommercialFlag();
            // The device block is left out when no device details are stored.
            if (deviceDetails != null)
            {
                deRegister.Device = new DeviceDto()
                {
                    ServiceTag = deviceDetails.ServiceTag,
                    SerialNumber = deviceDetails.SerialNumber,
                    ManufacturerCode = deviceDetails.ManufacturerCode,
                    Status = "DEREGISTER"
                };
            }
            return deRegister;
        }

        /// <summary>
        /// Gets the source type from central file store.
        /// </summary>
        protected string GetSourceType()
        {
            var source = CentralDataStore!.GetAppSettingsValueAsync(EAppSetting.EcSource).GetAsyncResult();
            _logger.Debug("Source Type : " + source);
            // The stored value is kept only if Enum.TryParse accepts it case-insensitively, which
            // includes numeric strings; null, empty or unknown names fall back to the subclass
            // default.
            return Enum.TryParse<ESourceType>(source, true, out _) ? source : GetDefaultSourceType();
        }
    }
}
