/*
 * Builds and sends a first-time agent registration for this device and records the outcome in the
 * central data store. NewRegistration first checks the asset URL domain and the TPM status. It
 * then assembles the ClientDto payload (device details, RSA public key, preferred language) and
 * the header set (optional TPM headers, NTP server time, symmetric key, locale, build-based API
 * key), and posts both through the inherited TPM-aware response call. On success it clears the
 * token and cached settings, retires the symmetric key and schedules a half-yearly key exchange
 * job; on failure it marks the agent unregistered and stores the error. A static lock guards the
 * busy flag that IsBusy reports.
 */
using System;
using Torritix.Client.Framework.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.Plugin.Registration.Services;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    public class NewRegistrationHelper : TpmRegistrationHelperBase, INewRegistrationHelper
    {
        ILogger _logger = LogManager.GetLogger(typeof(NewRegistrationHelper));
        /// <summary>
        /// Captured once from RegistrationManager.Agent in the constructor and then used to resolve
        /// the MyAccount and Scheduler plugins on every access.
        /// </summary>
        private IAgent _agent;
        private readonly ICertificateUtility _certificateUtility;
        private readonly IRegistrationKeyProvider _registrationKeyProvider;
        private readonly IRsaKeyStorageService _rsaKeyStorageService;
        /// <summary>
        /// Static, so every instance of this class shares this one lock, while the flag it guards
        /// is a per-instance field.
        /// </summary>
        static readonly object newRegistrationLocker = new();
        /// <summary>
        /// True only from just before the POST until the finally block in NewRegistration; payload
        /// and header building happen while it is still false.
        /// </summary>
        private bool _isNewRegistrationInProgress;

        private readonly IRegistrationLoggerUtility _registrationUtility;
        /// <summary>
        /// Resolved anew on each access rather than cached, so each use asks the plugin resolver
        /// again; a failed cast yields null.
        /// </summary>
        private IMyAccount MyAccount
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        /// <summary>
        /// Fallback language, used when the UI culture gives no language, when the language is not
        /// supported, or when a zh or nb culture has no mapped region.
        /// </summary>
        private string defaultRegistrationLanguage = "en";
        public IScheduler Scheduler
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(_agent, typeof(IScheduler)) as IScheduler;
            }
        }

        public NewRegistrationHelper(IPluginResolver pluginResolver,
                                    ICertificateUtility certificateUtility,
                                    IRegistrationUrlRegistry urlRegistry,
                                    IRsaKeyStorageService rsaKeyStorageService,
                                    IRestClient restClient,
                                    IRegistrationKeyProvider registrationKeyProvider,
                                    IRegistrationLoggerUtility registrationUtility,
                                    IAesGcmEncryptionDecryption aesGcmEncryptionDecryption)
            : base(pluginResolver, urlRegistry, restClient, aesGcmEncryptionDecryption)
        {
            _agent = RegistrationManager.Agent;
            _certificateUtility = certificateUtility;
            _registrationKeyProvider = registrationKeyProvider;
            _rsaKeyStorageService = rsaKeyStorageService;
            _registrationUtility = registrationUtility;
        }

        /// <summary>
        /// Checks if a new registration is in progress
        /// </summary>
        /// <returns></returns>
        public bool IsBusy()
        {
            // Reading under the same lock that NewRegistration uses gives another thread a
            // consistent view of the flag.
            var isBusy = false;
            lock (newRegistrationLocker)
            {
                isBusy = _isNewRegistrationInProgress;
            }

            return isBusy;
        }

        /// <summary>
        /// To do new registration
        /// </summary>
        public ClientDto NewRegistration()
        {
            // The finally below resets the busy flag on every exit, including the early returns
            // and any exception. Exceptions are not caught here and propagate to the caller.
            try
            {
                _logger.Info($"New Registration.");

                // Get the assest url from registry
                string assetUrl = _registrationUrlRegistry.AssetRegistrationUrl;

                // Every early return up to the lock below happens before the busy flag is set, so
                // IsBusy stays false during these checks.
                if (!_certificateUtility.ValidateDomain(assetUrl))
                {
                    _logger.Error($"Invalid Domain for Registration.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.InvalidDomain);
                    return null;
                }

                // Blocks on the async TPM check. The attempt is aborted only when TPM registration
                // is enabled but not completed; when it is disabled, the request goes ahead
                // without TPM headers.
                var (isTpmRegistrationDone, isTpmRegEnabled) = TpmHelper.CheckTpmStatusAsync().GetAsyncResult();
                if (isTpmRegistrationDone == false && isTpmRegEnabled)
                {
                    _logger.Info("Aborting Register as TPM registration failed and retry is set");
                    return null;
                }

                // The payload is built before the headers. It is null when the symmetric key or
                // RSA key material is missing, which stops the attempt before any header work,
                // including the NTP time fetch.
                var registerDto = GetClientRequest();
                if (registerDto == null)
                {
                    _logger.Error($"Failed to create New Registration payload.");
                    return null;
                }

                // An empty dictionary is the failure signal from GetRegistrationRequestHeaders,
                // for example when no NTP server time is available. isTpmSignSuccess tells the
                // response call whether TPM headers were populated.
                var requestHeaders = GetRegistrationRequestHeaders(isTpmRegistrationDone, out var isTpmSignSuccess);
                if (requestHeaders.Count == 0)
                {
                    _logger.Error($"Failed to get New Registration request headers.");
                    return null;
                }

                lock (newRegistrationLocker)
                {
                    _isNewRegistrationInProgress = true;
                }
                var registerResponse = GetTpmRegistrationResponse(isTpmSignSuccess, EHttpRestVerb.POST, requestHeaders, registerDto, out var errorCode);

                // A non-empty errorCode counts as failure even when a response object came back.
                if (registerResponse != null && string.IsNullOrEmpty(errorCode))
                {
                    OnRegistrationSuccess();
                    return registerResponse;
                }
                else
                {
                    _registrationUtility.LogRegistryInfo(new RegistrationStatus() { Code = errorCode });
                    // When a response exists, its own error details take precedence over errorCode
                    // in the stored error.
                    OnRegistrationFailure(registerResponse, errorCode);
                    MyAccount.ClearServerTimeAsync().GetAsyncResult(); //Reset NTP Server Time after failed attempt.
                }
            }
            finally
            {
                lock (newRegistrationLocker)
                {
                    _isNewRegistrationInProgress = false;
                }
            }

            // Reached only through the failure branch; a successful call returns inside the try.
            return null;
        }

        protected override string GetDefaultSourceType()
        {
            return ESourceType.Torritix.ToString();
        }

        /// <summary>
        /// To get the request headers needed for registration
        /// </summary>
        protected override Dictionary<string, string> GetRegistrationRequestHeaders(bool isTpmRegistrationDone, out bool isTpmSignSuccess)
        {
            var requestHeaders = new Dictionary<string, string>();
            isTpmSignSuccess = false;

            if (isTpmRegistrationDone)
            {
                // Null device details give a null service tag here, which is passed on to
                // PopulateTpmHeaders as is.
                var serviceTag = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult()?.ServiceTag;
                isTpmSignSuccess = PopulateTpmHeaders(serviceTag, requestHeaders);
            }

            // get the server time using NTP                                
            long ntpServerTime = MyAccount.GetServerTimeAsync().GetAsyncResult();
            // A zero or negative time means no server time. A fresh empty dictionary is returned,
            // so TPM headers already added are discarded and the caller sees Count == 0.
            if (ntpServerTime <= 0)
            {
                _logger.Warning("Failed to get NTP Server Time.");
                _registrationUtility.LogRegistryInfo(RegistrationConstants.ServerTimeNotExists);
                return new Dictionary<string, string>();
            }

            requestHeaders.Add("ntpValue", ntpServerTime.ToString());

            // populate the source type
            requestHeaders.Add("SourceType", GetSourceType());

            // populate the symkey
            var symmetricKey = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.SymmetricKey).GetAsyncResult() ;
            // The key is prefixed with the literal SYM and a space. GetClientRequest has already
            // refused to proceed when this key is empty.
            requestHeaders.Add("symKey", "SYM " + symmetricKey);

            // Populate the device location
            var userRegion = CultureInfo.CurrentCulture;
            // ToLcid comes from the Registration.Extensions namespace; its result is sent as the
            // DeviceLocation header.
            var deviceLocation = userRegion.ToLcid();
            requestHeaders.Add("DeviceLocation", deviceLocation);

            // Populating Build Number in AuthToken Header
            string build = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult().Build;
            // The API key is obtained by passing the installed build number read just above.
            string authToken = _registrationKeyProvider.GetSasGatewayApiKey(build);
            requestHeaders.Add("AuthToken", authToken);

            return requestHeaders;
        }

        /// <summary>
        /// Creates clientDto object for new registration
        /// </summary>
        private ClientDto GetClientRequest()
        {
            // Fields are filled step by step, but the method returns null as soon as a
            // prerequisite is missing, so a partly filled DTO never reaches the caller.
            ClientDto clientRequest = new ClientDto();
            clientRequest.Type = "SAAGENT";
            clientRequest.SubClientType = "COMMERCIAL";

            var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();
            // A null version is sent as an empty string; the other device fields are passed
            // through as stored.
            clientRequest.Version = deviceDetails.Version ?? string.Empty;

            clientRequest.Locale = deviceDetails.OSLocale;
            clientRequest.IsCommercial = GetIsCommercialFlag();
            // Only the presence of the symmetric key is checked here; its value is read again when
            // the headers are built.
            if (string.IsNullOrEmpty(CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.SymmetricKey).GetAsyncResult()))
            {
                _logger.Error("Symmetric Key is not present.");
                return null;
            }

            // An empty RegistrationId marks this as a new registration; the update helper sends
            // the stored ID instead.
            clientRequest.RegistrationId = "";
           
            var registrationDetails = CentralDataStore.GetRegistrationDetailsAsync().GetAsyncResult();
            // Connectivity is requested only when no connection string is stored yet, which
            // includes the case where no registration details exist at all.
            clientRequest.EnableConnectivity = string.IsNullOrEmpty(registrationDetails?.ConnectionString);

            //Get RSA XML Configuration
            var rsaKeyXmlConfig = _rsaKeyStorageService.GetRsaXmlConfiguration();
            // A stored key pair is reused. A new one is generated and stored only when none is
            // found, so repeated attempts send the same public key.
            if (string.IsNullOrEmpty(rsaKeyXmlConfig))
            {
                _logger.Warning("RSA XML Configuration not found.");
                _logger.Info("Generating RSA XML Configuration.");
                rsaKeyXmlConfig = _rsaKeyStorageService.GenerateKey();
                if (string.IsNullOrEmpty(rsaKeyXmlConfig))
                {
                    _logger.Error("Failed to generate and export RSA XML Configuration.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.CertificateApiFailure);
                    return null;
                }
                //Store RSA XML Configuration
                _rsaKeyStorageService.StoreKey(rsaKeyXmlConfig);
            }

            // Only the public exponent and modulus are taken from the XML and sent; the XML itself
            // stays in key storage.
            var exponent = _certificateUtility.GetExponent(rsaKeyXmlConfig);
            var modulus = _certificateUtility.GetModulus(rsaKeyXmlConfig);

            clientRequest.Type = "SAAGENT";
            clientRequest.SubClientType = "COMMERCIAL";
            // Pads the SKU to at least four characters with leading zeros, e.g. 7A becomes 007A.
            // Longer values are unchanged and a null SystemId stays null.
            var systemId = deviceDetails.SystemId?.PadLeft(4, '0');
            
            // The group name read here is deleted from the store after a successful registration.
            var groupName = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.GroupName).GetAsyncResult();
            
            clientRequest.Device = new DeviceDto()
            {
                ServiceTag = deviceDetails.ServiceTag,
                Type = deviceDetails.SystemType,
                OperatingSystem = deviceDetails.OperatingSystem,
                OsVersion = deviceDetails.OSVersion,
                Make = deviceDetails.Platform,
                Language = GetRegistrationPreferredLanguage(),
                DeviceKey = new DeviceKeyDto()
                {
                    Exponent = exponent,
                    Modulus = modulus,
                },
                GroupName = groupName,
                DeviceSKU = systemId
            };

            return clientRequest;
        }

        /// <summary>
        /// Gets the user OS preferred language that is supported by SupportAssist
        /// </summary>
        /// <returns>Preferred language string</returns>
        private string GetRegistrationPreferredLanguage()
        {
            _logger.Debug(">> GetRegistrationPreferredLanguage");

            // TwoLetterISOLanguageName is the primary language code, e.g. fr for a fr-CA UI
            // culture.
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;  // get user preferred language

            if (string.IsNullOrEmpty(language))
            {
                language = defaultRegistrationLanguage;
            }

            // The OS region is the second hyphen-separated part of the UI culture name, e.g. fr-CA
            // gives CA; a name without a hyphen gives an empty string. For a three-part name that
            // includes a script, this part is the script.
            string[] cultureParts = Convert.ToString(CultureInfo.CurrentUICulture).Split('-');
            string osCulture = cultureParts.Length > 1 ? cultureParts[1] : string.Empty;
            // A matching DefaultCultureLookup entry for the language wins over the OS region; when
            // there is no entry, the OS region is used.
            string culture = ApplicationConstants.DefaultCultureLookup.FirstOrDefault(x => x.Language == language)?.Culture ?? osCulture;

            // Override user registration language based on the user culture.
            language = OverrideRegistrationLanguageBasedOnCulture(language, culture);

            return language;
        }

        /// <summary>
        /// Overrides the registration language for SA 4.0 alerting
        /// </summary>
        /// <param name="language">Language</param>
        /// <param name="culture">Culture</param>
        private string OverrideRegistrationLanguageBasedOnCulture(string language, string culture)
        {
            // Check if SA server has the user preferred language
            if (!ApplicationConstants.SupportedLanguages.Contains(language))
            {
                _logger.Debug("OS language is not supported by SA server, hence 'en' is used for registration.");
                return defaultRegistrationLanguage;
            }

            // Worked example: UI culture zh-TW with no lookup entry for zh gives language zh and
            // culture TW, so a supported zh becomes zh-TW, while zh-HK falls back to en. Languages
            // not listed in the switch are returned unchanged.
            switch (language.ToLower())
            {
                case "zh":
                    {
                        if (culture.Equals("CN", StringComparison.OrdinalIgnoreCase)
                           || culture.Equals("TW", StringComparison.OrdinalIgnoreCase)
                        )
                        {
                            language += $"-{culture}";
                        }
                        else
                        {
                            language = defaultRegistrationLanguage;
                        }

                        break;
                    }
                // Arabic always becomes ar-SA, whatever the culture.
                case "ar":
                    {
                        //Prefered Language for Arabic is ar-sa
                        language += "-SA";
                        break;
                    }
                // Without a BR culture, Portuguese stays plain pt; the fr case below behaves the
                // same way with CA.
                case "pt":
                    {
                        //Prefered Language for Portuguese is pt-br
                        if (culture.Equals("BR", StringComparison.OrdinalIgnoreCase))
                        {
                            language += $"-{culture}";
                        }

                        break;
                    }
                case "fr":
                    {
                        //Prefered Language for French is fr-ca
                        if (culture.Equals("CA", StringComparison.OrdinalIgnoreCase))
                        {
                            language += $"-{culture}";
                        }

                        break;
                    }
                // Unlike pt and fr, nb without an NO culture falls back to en instead of staying
                // nb.
                case "nb":
                    {
                        //Preferred Language for NORWEGIAN Norwegian (Bokmål) could be 'no' for users with culture as 'No-NO'
                        if (culture.Equals("NO", StringComparison.OrdinalIgnoreCase))
                        {
                            language = "no";
                        }
                        else
                        {
                            language = defaultRegistrationLanguage;
                        }

                        break;
                    }
            }

            _logger.Debug($"SupportAssist registration preferred language {language}");
            return language;
        }

        /// <summary>
        /// Tasks to be done when registration completes successfully
        /// </summary>
        private void OnRegistrationSuccess()
        {
            _logger.Info($"OnRegistrationSuccess | New Registration completed successfully.");

            // clear the jwt value
            _logger.Debug($"Clearing JWT and Public Certificate.");
            // The stored access token is removed after the new registration, so the next use has
            // none cached.
            MyAccount.DeleteAccessTokenAsync().GetAsyncResult();

            //Clear public certificate details in CS.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsServerSettingInfoDownloaded, EServerSettingUpdated.Default.ToString()).GetAsyncResult();

            //Set IsSARegistered
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSARegistered, "true").GetAsyncResult();

            // Clears the stored XPublicKey by saving null.
            CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.XPublicKey, null, true).GetAsyncResult();

            //Clear proxy authntication source value.
            CentralDataStore.SavePreferenceValueAsync(EPreference.ProxyAuthenticationSource, string.Empty).GetAsyncResult();
            
            //Clear host name in app settings
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.HostName, string.Empty).GetAsyncResult();

            //Clear parent service tag in site config settings table.
            CentralDataStore.SaveSiteConfigSettingValueAsync(ESiteConfigSettings.ParentServiceTag, string.Empty).GetAsyncResult();

            //Clear Device Group in deployment setting table
            if (!string.IsNullOrWhiteSpace(CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.GroupName).GetAsyncResult()))
            {
                _logger.Info($"Deleting device group name from database as registration is successful.");
                CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.GroupName, null).GetAsyncResult();
            }

            //Moving SymmetricKey to OldSymmetricKey.
            _logger.Info($"Moving SymmetricKey to OldSymmetricKey field in the database as new registration is successful.");
            // The symmetric key is copied to OldSymmetricKey and then deleted. With it gone, a
            // later NewRegistration stops in GetClientRequest until a new key is stored.
            var symmetricKey = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.SymmetricKey).GetAsyncResult();
            CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.OldSymmetricKey, symmetricKey, true).GetAsyncResult();
            CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.SymmetricKey).GetAsyncResult();

            // Runs last, after all store updates for the new registration.
            RegisterHalfYearlyIdentityChangeKeyExchangeJob();
        }

        /// <summary>
        /// Tasks to be done when registration fails
        /// </summary>
        private void OnRegistrationFailure(ClientDto registerResponse, string errorCode)
        {
            _logger.Error($"OnRegistrationFailure | New Registration failed. Retry will be attempted in next workflow.");
            // Both flags are written as the string false, marking the agent unregistered; the log
            // states that a retry comes in the next workflow.
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsServerSettingInfoDownloaded, "false").GetAsyncResult();
            CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsSARegistered, "false").GetAsyncResult();

            CentralDataStore.SaveRegistrationErrorAsync(new RegistrationError()
            {
                ErrorCode = registerResponse == null ? errorCode : registerResponse.ErrorCode,
                ErrorMessage = registerResponse?.ErrorMessage
            }).GetAsyncResult();
        }

        /// <summary>
        /// Registers or Updates HalfYearly Key Exchange Job.
        /// </summary>
        private void RegisterHalfYearlyIdentityChangeKeyExchangeJob()
        {
            _logger.Info($"Attempting to create { EScheduleEventName.CSHalfYearlyIdentityChangeKeyExchangeRequest } Job.");

            // Unregister the halfyearly key exchange job if already exists.
            if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.CSHalfYearlyIdentityChangeKeyExchangeRequest.ToString()).GetAsyncResult())
            {
                Scheduler.UnRegisterAsync(EScheduleEventName.CSHalfYearlyIdentityChangeKeyExchangeRequest.ToString()).GetAsyncResult();
            }

            // 182.5 days × 24 hours × 60 minutes = 262800 minutes.
            int timeIntervalInMinutes = 262800;  //Half a year (182.5 days) in minutes

            _logger.Info($"Scheduling Half Yearly Key Exchange Job | TimeInterval : {timeIntervalInMinutes} minutes.");
            // Fires on the absolute interval and also on startup as a secondary trigger.
            var schedulerConfiguration = new SchedulerConfiguration()
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.AbsoluteTime,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition>()
                {
                     SecondaryTriggerCondition.OnStartup,
                },
                TimeIntervalInMinutes = timeIntervalInMinutes
            };

            Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.CSHalfYearlyIdentityChangeKeyExchangeRequest.ToString()).GetAsyncResult();
        }
    }
}
