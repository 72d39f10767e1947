/*
 * Runs device registration for the agent: anonymous registration, registration with contacts,
 * de-registration, contact and asset lookups, version upload and the remote-connect pass-code.
 * OnStartPlugin fills the private service fields from the shared dependency container and
 * subscribes handlers for scheduler jobs that already exist. All other members rely on those
 * fields. Sibling plugins such as the central data store, scheduler, policy manager and account
 * are looked up through the plugin resolver on each property access, using the static Agent.
 * Failed registrations, version uploads and asset lookups create scheduler jobs whose events call
 * back into this class. _isRegistrationInProgress keeps the TPM-success handler from starting a
 * registration while another one is running.
 */
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Config;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.SecurityHelper;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.Registration
{
    /// <summary>
    /// Registration Plugin
    /// </summary>
    [Plugin("{120ac668-64cc-4ff5-9531-ce66a31aaed4}", PluginName, Version = PluginVersion)]
    [Descriptor(Description = PluginDesc)]
    [Publisher(Name = PublisherCompany, Website = PublisherWebsite, Support = PublisherSupport)]
    [PublishedInterface(typeof(IRegistrationManager))]
    [SupportedOSPlatform("windows")]
    [PluginRequires(Id = "{7c9e6679-7425-40de-944b-e07fc1f90ae7}", Version = "1.0")]
    [PluginRequires(Id = "{90fc112c-d4d6-48f7-8388-17bd13e16a38}", Version = "1.0")]
    [PluginRequires(Id = "{07102f67-1231-47ea-81d1-e954ae73a8f9}", Version = "1.0")]
    [PluginRequires(Id = "{2cf927b4-66b1-43e0-b519-ef47cd77ab05}", Version = "1.0")]
    [PluginRequires(Id = "{5bfbe09c-ee22-4775-99bd-784a5cacb868}", Version = "1.0")]
    [PluginRequires(Id = "{403AE8A6-016E-47CE-BEF7-CDD2FE571A5D}", Version = "1.0")]
    [PluginRequires(Id = "{C042327F-B84D-4318-B260-521B603D13EB}", Version = "1.0")]
    public class RegistrationManager : IRegistrationManager
    {
        #region Private members

        private readonly ILogger _logger = LogManager.GetLogger(typeof(RegistrationManager));
        /// <summary>
        /// This field and the four after it stay null until OnStartPlugin resolves them. Public
        /// methods that use them need the plugin to have been started first.
        /// </summary>
        private ICertificateUtility _certificateUtility;
        private IRegistrationHelper _registrationHelper;
        private IRegistrationUrlRegistry _registrationUrlRegistry;
        private IPluginResolver _pluginResolver;
        private IRegistrationLoggerUtility _registrationUtility;
        /// <summary>
        /// Set to true only at the end of a successful OnStartPlugin. It is reported as
        /// PluginEnabled and is never reset to false in this class.
        /// </summary>
        private bool _isPluginStarted;
        const string PluginName = "Registration Plugin";
        const string PluginVersion = "1.0";
        const string PluginId = "{120ac668-64cc-4ff5-9531-ce66a31aaed4}";
        const string PluginDesc = "User registration, de-registration, get contact information or update contact";
        const string PublisherCompany = "Torritix Inc.";
        const string PublisherWebsite = "https://torritix.example";
        const string PublisherSupport = "SupportAssist Client";
        /// <summary>
        /// Set while PerformPendingRegistrationAsync or OnRegistrationRetryRaised is running and
        /// cleared in their finally blocks. OnTpmDeviceRegistrationSuccess reads it to skip an
        /// overlapping attempt.
        /// </summary>
        bool _isRegistrationInProgress;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="agent"></param>
        public RegistrationManager(IAgent agent)
        {
            // Agent is static, so building another instance replaces the agent that every
            // instance's plugin lookups and event subscriptions use.
            Agent = agent;
        }

        /// <summary>
        /// Return Plugin Agent info.
        /// </summary>
        /// <returns></returns>
        public AgentPluginInfo GetAgentPluginInfo()
        {
            // PluginApiVersion reuses PluginVersion. PluginEnabled is false until OnStartPlugin
            // has got past the provider check.
            return new AgentPluginInfo
            {
                PluginName = PluginName,
                PluginGuid = new Guid(PluginId),
                PluginVersion = PluginVersion,
                PluginDescription = PluginDesc,
                PluginApiVersion = PluginVersion,
                PluginEnabled = _isPluginStarted
            };
        }

        #endregion

        #region Public Methods

        public void OnStartPlugin()
        {
            // The resolver builds its provider only once, so every plugin instance gets the same
            // singleton helpers.
            var serviceProvider = RegistrationDependencyResolver.GetInstance().Register(Agent);
            if (serviceProvider == null)
            {
                _logger.Error("Failed to load Registration Plugin.");
                return;
            }
            // GetService returns null for an unregistered type instead of throwing, so a missing
            // registration shows up later as a null field.
            _certificateUtility = serviceProvider.GetService<ICertificateUtility>();
            _pluginResolver = serviceProvider.GetService<IPluginResolver>();
            _registrationUrlRegistry = serviceProvider.GetService<IRegistrationUrlRegistry>();
            _registrationUtility = serviceProvider.GetService<IRegistrationLoggerUtility>();
            _registrationHelper = serviceProvider.GetService<IRegistrationHelper>();
            // Must run after the fields are set, because it uses the scheduler through
            // _pluginResolver and ends by calling _registrationHelper. Its own errors are caught
            // inside it, so the plugin is still marked as started.
            SubscribeToSchedulerEvents();
            _isPluginStarted = true;
            _logger.Info("Registration Plugin Started.");
        }

        public void OnStopPlugin()
        {
            // The null-conditional call keeps a stop before any successful start from throwing.
            _registrationHelper?.UnsubscribeToAgentRegistrationEvents();
            _logger.Info("Registration Plugin Stopped");
        }

        /// <summary>
        /// Each of these properties asks the plugin resolver again on every access and returns null
        /// when the plugin found is not of the requested interface. They need _pluginResolver,
        /// which OnStartPlugin sets.
        /// </summary>
        public Torritix.SupportAssist.Client.AgentContracts.IPolicyManager PolicyProcessor
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }

        public IMyAccount MyAccount
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(IMyAccount)) as IMyAccount;
            }
        }

        public IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(IFileUpload)) as IFileUpload;
            }
        }

        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        public ITpmHelper TpmHelper
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(ITpmHelper)) as ITpmHelper;
            }
        }

        public IScheduler Scheduler
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(IScheduler)) as IScheduler;
            }
        }

        public INotificationManager NotificationManager
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(Agent, typeof(INotificationManager)) as INotificationManager;
            }
        }

        /// <summary>
        /// Shared by all instances and set only by the constructor. Event subscriptions and plugin
        /// lookups go through this value.
        /// </summary>
        public static IAgent Agent { get; private set; }

        public Task<EServiceType> GetServiceTypeAsync()
        {
            // Returns a constant. Task.Run only gives it the asynchronous shape the interface asks
            // for.
            return Task.Run(() => EServiceType.Registration);
        }

        public Task NotifyAsync(BaseCommand eventMessage)
        {
            return Task.Run(() =>
            {
                _logger.Debug($"Need to implement");
                return;
            });
        }

        public Task NotifyAsync(MessageResponse eventMessage)
        {
            return Task.Run(() =>
            {
                _logger.Debug($"Need to implement");
                return;
            });
        }

        public async Task PerformPendingRegistrationAsync()
        {
            // A pending registration is finished in one of two ways. When a bootstrap-registration
            // setting is non-empty, a registration with an empty contact runs. Otherwise, when no
            // registration id is stored, an anonymous registration runs without the
            // renewable-period check. When an id exists and no bootstrap flag is set, nothing
            // happens.
            try
            {
                _logger.Info($"Check and perform pending registration if any.");
                _isRegistrationInProgress = true;

                // Read before the branch but used only in the second case. A null result counts as
                // having no registration id.
                RegisterResponse registrationDetails = await CentralDataStore.GetRegistrationDetailsAsync();

                if (!string.IsNullOrEmpty(await CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.BootstrapRegistrationInProgress)))
                {
                    // The empty CustomerContact is enough to pass the non-null PrimaryContact
                    // check in PerformRegistration.
                    await RegisterAsync(new RegisterRequest() { PrimaryContact = new CustomerContact() });//Controlled Onboarding
                }
                else if (string.IsNullOrEmpty(registrationDetails?.RegistrationId))
                {
                    await DoAnonymousRegistrationAsync(false);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception occurred while initialization of Registration Plugin :{ex}");
            }
            finally
            {
                // Cleared in finally so a thrown registration does not leave TPM-triggered
                // attempts blocked forever.
                _isRegistrationInProgress = false;
            }

        }

        /// <summary>
        /// Register
        /// </summary>
        /// <param name="registerRequest"></param>
        public async Task<RegisterResponse> RegisterAsync(RegisterRequest registerRequest)
        {
            // Registers and, when the retry feature is on, turns retry scheduling on or off.
            // Success stops any retry job. Failure subscribes the retry and TPM handlers and
            // creates a 30-minute retry job if none exists. Any exception returns an empty
            // response with no retry set up.
            try
            {
                _logger.Info("Register Async.");

                if (registerRequest == null)
                {
                    _logger.Error("Register Request cannot be NULL.");
                    return new RegisterResponse();
                }
                // PerformRegistration returns an empty response on every failure path. Success is
                // judged only by a non-empty RegistrationId below.
                RegisterResponse clientDto = PerformRegistration(registerRequest);
                // The feature state is read after the attempt, whatever its outcome. It decides
                // both whether retries are stopped and whether they are started.
                bool IsRegistrationRetryEnabled = await PolicyProcessor.GetFeatureStateAsync(EFeatureName.DeviceRegistrationRetry);
                _logger.Debug($"Feature {EFeatureName.DeviceRegistrationRetry} : {IsRegistrationRetryEnabled}");
                if (!string.IsNullOrEmpty(clientDto?.RegistrationId))
                {
                    _logger.Info("Register Async | SUCCESS.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.SuccessCode);

                    if (IsRegistrationRetryEnabled) // Stop the retries if already in progress. 
                    {
                        StopRegistrationRetries();
                    }
                }
                else
                {
                    _logger.Error("Register Async | FAILURE.");
                    if (IsRegistrationRetryEnabled)
                    {
                        // Subscribe to Event.
                        Agent.UnregisterForEvent(EScheduleEventName.RegistrationRetry.ToString(), OnRegistrationRetryRaised);
                        // Unregistering before registering keeps exactly one handler subscribed,
                        // even when RegisterAsync fails many times in a row.
                        Agent.RegisterForEvent(EScheduleEventName.RegistrationRetry.ToString(), OnRegistrationRetryRaised);
                        // Subscribing to TPM device registration success event.
                        Agent.UnregisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);
                        Agent.RegisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);

                        _logger.Info($"Attempting to create {EScheduleEventName.RegistrationRetry} Job.");
                        // When the job already exists, the method returns early, but the handlers
                        // above have already been refreshed.
                        if (await Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.RegistrationRetry.ToString()))
                        {
                            _logger.Warning($"Job {EScheduleEventName.RegistrationRetry} already exists.");
                            return clientDto;
                        }

                        _logger.Info($"Job {EScheduleEventName.RegistrationRetry} does not exist exists.");
                        // Creates a 30-minute job that also waits for a WAN trigger. Each of its
                        // events calls OnRegistrationRetryRaised.
                        await CreateRegistrationRetryJobAsync();
                    }
                }
                return clientDto;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during registration : {ex.Message}");
                return new RegisterResponse();
            }

        }

        /// <summary>
        /// De-register
        /// </summary>
        /// <param name="accessToken"></param>
        public async Task<bool> DeRegisterAsync(string accessToken, bool isForce = false)
        {
            // De-registers on the server and, only when the reply says so, clears local account
            // and registration state. Returns true only on that path.
            try
            {
                _logger.Debug("Deregister Async.");

                // The de-registration URL must pass the domain check before any request is made.
                // On failure nothing local changes.
                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.DeRegistrationUrl))
                {
                    _logger.Error($"Invalid Domain for deregistration");
                    return false;
                }

                var deRegisterDto = _registrationHelper.DeRegister(accessToken, isForce);
                // Only a status equal to "deregistered", in any letter case, counts as success. A
                // null result or any other status returns false.
                if (deRegisterDto != null && string.Equals(deRegisterDto.RegistrationStatus, "deregistered", StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Info("Deregistration is successful.");
                    // Cleanup runs in this order: logout, registration details, contact, access
                    // token. If one step throws, the later ones are skipped and the catch makes
                    // the method return false.
                    await MyAccount.LogoutAsync();
                    await CentralDataStore.DeleteRegistrationDetailsAsync();
                    await CentralDataStore.DeleteContactAsync();
                    await MyAccount.DeleteAccessTokenAsync();
                    return true;
                }
                else
                {
                    _logger.Warning($"Deregistration is unsuccessful.");
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during De-registration : {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Get contacts
        /// </summary>
        /// <returns></returns>
        public async Task<List<CustomerContact>> GetContactsAsync(string accessToken)
        {
            // The list is always returned. It stays empty when the domain check fails, the helper
            // returns null, or an exception occurs.
            List<CustomerContact> contacts = new();
            try
            {
                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.GetContactUrl))
                {
                    _logger.Error($"Invalid Domain for getContacts");
                    return contacts;
                }

                var response = _registrationHelper.GetContactDetails(accessToken);

                if (response != null)
                {
                    //Address will be null for anonymous registration
                    //In case client recieves address as null in GetContact Response and Shippinginfo is there in Login Response then assign shippinginfo to Address
                    AddressDto address = new AddressDto();
                    // Starts as an empty AddressDto and is replaced only when the reply carries a
                    // shipping primary-contact address.
                    if (response.Shipping?.PrimaryContact?.Address != null)
                    {
                        address = response.Shipping.PrimaryContact.Address;
                    }

                    _logger.Info($"Response received from server for GetContacts");

                    // The primary contact goes first with true, the id and the address. The
                    // secondary goes second with false and the id only. Each one is added only
                    // when present.
                    if (response.PrimaryContact != null)
                        contacts.Add(response.PrimaryContact?.ToCustomerContact(true, response.RegistrationId, address));
                    if (response.SecondaryContact != null)
                        contacts.Add(response.SecondaryContact?.ToCustomerContact(false, response.RegistrationId));
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during get contacts: {ex.Message}");
            }
            // Wraps the list that is already built, so no asynchronous work happens here.
            return await ValueTask.FromResult(contacts);
        }

        /// <summary>
        /// Update Contacts
        /// </summary>
        /// <param name="contacts"></param>
        /// <param name="accessToken"></param>
        public async Task<RegisterResponse> UpdateContactsAsync(Customer contacts, string accessToken, bool isActualUpdate = true, bool isForce = false)
        {
            // Every failure path returns this object as it was created. Only the success path
            // fills it and sets IsSuccess.
            var result = new RegisterResponse();
            try
            {
                if (contacts == null)
                {
                    _logger.Error("Contacts is NULL.");
                    return result;
                }

                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.AssetRegistrationUrl))
                {
                    _logger.Error($"Invalid Domain for update contacts");
                    return result;
                }

                var deviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
                if (string.IsNullOrEmpty(deviceDetails?.ServiceTag))
                {
                    _logger.Error("ServiceTag is Empty while update contacts to server");
                    result.IsSuccess = false;
                    result.RegistrationId = string.Empty;
                    return result;
                }
                // Unlike the device details, the stored registration details are used below
                // without a null check.
                var registrationDetails = await CentralDataStore.GetRegistrationDetailsAsync();

                // True only when the stored registration is anonymous and this is a real update.
                // Example: anonymous stored and isActualUpdate true gives true; isActualUpdate
                // false gives false whatever is stored.
                bool isControlledFlow = registrationDetails.IsAnonymousRegistration && isActualUpdate;

                var response = _registrationHelper.UpdateContacts(contacts, registrationDetails, deviceDetails, accessToken, isControlledFlow, isForce, out string errorCode);

                // The "4005" code is checked before the general failure check. It leads to
                // de-registration and a new anonymous registration, and the caller gets the empty
                // result.
                if (string.Equals(errorCode, "4005"))
                {
                    await Handle4005ErrorResponseAsync();
                    return result;
                }

                if (response == null || !string.IsNullOrEmpty(errorCode))
                {
                    _logger.Error("Failed to update contacts. Error Code : " + errorCode);
                    return result;
                }

                _logger.Info($"Received response from server for update contacts");
                var connectionString = response.Device?.Provisioning?.ConnectionString;
                // Keeps the stored connection string when the reply does not carry a new one.
                result.ConnectionString = string.IsNullOrEmpty(connectionString) ? registrationDetails.ConnectionString : connectionString;
                result.RegistrationId = response.RegistrationId;
                result.IsSuccess = true;
                // The saved registration is flagged anonymous when isActualUpdate is false.
                // Example: false gives IsAnonymousRegistration = true.
                result.IsAnonymousRegistration = !isActualUpdate;

                // Saves a new response that carries only connection string, id, success and
                // anonymous flag in place of the stored details.
                await CentralDataStore.SaveRegistrationDetailsAsync(result);
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during update contacts: {ex.Message}");
            }
            return result;
        }


        /// <summary>
        /// Do Anonymous Registration
        /// </summary>
        /// <returns>bool</returns>
        public async Task<bool> DoAnonymousRegistrationAsync(bool shouldCheckControlLogic, bool doRegistrationEvenUserIsDeregistered = false)
        {
            // An existing registration id counts as success straight away. Otherwise the policy
            // must support anonymous registration and, when asked, the renewable-period control
            // logic must pass before the helper registers.
            try
            {
                var registrationDetails = await CentralDataStore.GetRegistrationDetailsAsync();
                if (!string.IsNullOrEmpty(registrationDetails.RegistrationId))
                {
                    _logger.Info($"RegistrationId is not null, so returning from anonymous registration");
                    return true;
                }
                if (!await PolicyProcessor.GetFeatureStateAsync(EFeatureName.AnonymousRegistrationSupported))
                {
                    _logger.Warning($"Anonymous registration is not supported.");
                    return false;
                }
                // The control-logic check runs only when shouldCheckControlLogic is true.
                // PerformPendingRegistrationAsync, ResetRegistrationDetailsAsync and the 4005
                // handler all pass false.
                if (shouldCheckControlLogic && !await PolicyProcessor.CheckControlLogicAsync(ERenewablePeriodFlow.AnonymousRegistration))
                {
                    _logger.Info($"Not doing anonymous registration as system is not in renewable period");
                    return false;
                }

                var registerResponse = _registrationHelper.RegisterAnonymous();
                if (registerResponse == null || string.IsNullOrEmpty(registerResponse.RegistrationId))
                {
                    // On failure the TPM-success handler is subscribed, unregistering first to
                    // avoid doubling it. A later TPM registration then reruns
                    // PerformPendingRegistrationAsync.
                    _logger.Error($"Failed to do anonymous registration");
                    // Subscribing to TPM device registration success event.
                    Agent.UnregisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);
                    Agent.RegisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);
                    return false;
                }

                _logger.Info($"Received response from server for registration.");
                registrationDetails.RegistrationId = registerResponse.RegistrationId;
                registrationDetails.ConnectionString = new string(registerResponse.Device?.Provisioning?.ConnectionString);
                // This flag is what UpdateContactsAsync later reads to decide whether a contact
                // update is the controlled flow.
                registrationDetails.IsAnonymousRegistration = true;
                await CentralDataStore.SaveRegistrationDetailsAsync(registrationDetails);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during anonymous registration: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Update Version
        /// </summary>
        /// <returns></returns>
        public async Task UpdateVersionAsync()
        {
            // Sends the client version to the server. Success records a status setting and removes
            // the retry job. Failures schedule a daily retry job, and error "4005" first
            // re-registers the device anonymously.
            try
            {
                _logger.Info("Attempting to UpdateVersion.");
                var registerResponse = await CentralDataStore.GetRegistrationDetailsAsync();
                // Without a registration id the call is skipped, and no retry job is created for
                // it.
                if (string.IsNullOrEmpty(registerResponse?.RegistrationId))
                {
                    _logger.Error("Registration id is Empty. Skipping UpdateVersion call");
                    return;
                }
                var clientDto = _registrationHelper.UpdateVersion(out string errorCode);

                if (string.Equals(errorCode, "4005"))
                {
                    _logger.Info($"Initiating de-registration followed by anonymous registration as the version update failed with error code 4005.");
                    await Handle4005ErrorResponseAsync();
                    // The retry job is created after the re-registration, so the next daily run
                    // can upload the version against the new registration.
                    await RegisterUploadVersionRetryAsync();
                    return;
                }

                if (clientDto == null || !string.IsNullOrEmpty(errorCode))
                {
                    _logger.Error($"Failed to update version. Error Code : {errorCode}");
                    await RegisterUploadVersionRetryAsync();
                    return;
                }

                _logger.Info($"Version has been updated successfully.");
                // The "true" stored here is what RegisterUploadVersionRetryAsync and
                // UploadVersionRetry check to stop further retries.
                await CentralDataStore.SaveAppSettingValueAsync(EAppSetting.ClientUploadVersionStaus, "true");
                await Scheduler.UnRegisterAsync(EScheduleEventName.UploadVersionRetry.ToString());
            }
            catch (Exception ex)
            {
                // Errors from this method are logged at Info level.
                _logger.Info($"Error occurred during UpdateVersion : {ex.Message}");
            }
        }
        /// <summary>
        /// Get Asset device details.
        /// </summary>
        /// <returns>Asset Details</returns>
        public async Task<List<AssetDetails>> GetAssetDeviceDetailsAsync()
        {
            // An empty list is returned when the domain is invalid, the device details or service
            // tag are missing, the server gives nothing, or an exception occurs.
            List<AssetDetails> assetResponses = new();
            try
            {
                _logger.Debug("Inside GetAssetDeviceDetails - Creating Web Request");
                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.AssetDetailUrl))
                {
                    _logger.Info("Asset Details URL Domain is invalid.");
                    return assetResponses;
                }

                DeviceDetails deviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
                // Uses a whitespace check, so a service tag made only of spaces is also rejected.
                if (deviceDetails == null || string.IsNullOrWhiteSpace(deviceDetails.ServiceTag))
                {
                    _logger.Error("Device Details or ServiceTag is empty in GetAssetDeviceDetailsAsync.");
                    return assetResponses;
                }

                var response = _registrationHelper.GetAssetDeviceDetails(deviceDetails);
                if (response != null && response.Count > 0)
                {
                    // Only the first converted asset is saved. RegisterOOBE still looks at the
                    // whole list.
                    assetResponses = response.ToAssetDetails();

                    await CentralDataStore.SaveAssetDetailsAsync(assetResponses.FirstOrDefault());
                    RegisterOOBE(assetResponses);
                    if (response.Count > 0)
                    {
                        _logger.Info($"Device Service Asset executed successfully with ServiceTag: {response[0].ServiceTag} and LOB :{response[0].ProductLOB} and Saved device asset details");
                    }
                }
                else
                {
                    // A null or empty server reply reschedules the asset job, up to the retry
                    // limit in RetryAssetDetails.
                    RetryAssetDetails();
                }
            }
            catch (WebException webEx)
            {
                // The status code is logged when the exception carries a response. Otherwise
                // NotImplemented is logged in its place.
                _logger.Error($"Device Asset Check failed with Exception : {webEx} and StatusCode : {(webEx.Response != null ? ((HttpWebResponse)webEx.Response).StatusCode : HttpStatusCode.NotImplemented)}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Device Asset Check failed with Exception {ex.Message}");
            }
            return assetResponses;
        }


        public async Task<TorritixConnectDetails> GetTorritixConnectPasscodeAsync(string accessToken = null)
        {
            // Fetches the pass-code for this device's service tag. Returns null on an invalid
            // domain or an exception. Otherwise it returns the converted reply, saving connect
            // details only in the two cases below.
            try
            {
                _logger.Info("Get Torritix Connect Pass-code.");

                TorritixConnectDetails torritixConnectDetails = null;
                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.TorritixConnectUrl))
                {
                    _logger.Debug("GetTorritixConnectPasscodeAsync: Invalid Domain URL");
                    return torritixConnectDetails;
                }

                DeviceDetails deviceDetails = await CentralDataStore.GetDeviceDetailsAsync();
                // The service tag is appended as a query parameter to the registry URL.
                string torritixConnectUrl = _registrationUrlRegistry.TorritixConnectUrl + "?serviceTag=" + deviceDetails.ServiceTag;
                var response = _registrationHelper.GetTorritixConnectPasscode(torritixConnectUrl, accessToken);

                if (response != null)
                {
                    torritixConnectDetails = response.ToTorritixConnectDetails();

                    // With a pass-code, a new record with status true, the current local time and
                    // the reply's type is stored, and the full reply is returned.
                    if (!string.IsNullOrEmpty(torritixConnectDetails.Passcode))
                    {
                        TorritixConnectDetails passcodeDetails = new()
                        {
                            Passcode = torritixConnectDetails.Passcode,
                            TorritixConnectStatus = true,
                            TorritixConnectTimeStamp = DateTime.Now,
                            Type = torritixConnectDetails.Type
                        };
                        await CentralDataStore.SaveTorritixConnectDetailsAsync(passcodeDetails);
                        _logger.Info($"Pass-code received. Checking for SATC status :{torritixConnectDetails.SATCStatus}");
                        return torritixConnectDetails;
                    }
                    else
                    {
                        // With no pass-code, a record without a pass-code is stored only when
                        // SATCStatus is false and OpenCaseStatus is true. In every other case
                        // nothing is saved.
                        if (!torritixConnectDetails.SATCStatus)
                        {
                            _logger.Debug($"Pass-code not available checking for SATCStatus.");
                            if (torritixConnectDetails.OpenCaseStatus)
                            {
                                _logger.Debug($"Checking for OpenCase");
                                TorritixConnectDetails passcodeDetails = new()
                                {
                                    TorritixConnectStatus = true,
                                    TorritixConnectTimeStamp = DateTime.Now
                                };
                                await CentralDataStore.SaveTorritixConnectDetailsAsync(passcodeDetails);
                                return torritixConnectDetails;
                            }
                            else
                            {
                                _logger.Debug($"SATC is down and open case : {torritixConnectDetails.OpenCaseStatus}");
                            }
                        }
                    }
                }

                return torritixConnectDetails;
            }

            catch (Exception ex)
            {
                _logger.Error("Error while fetching pass-code." + ex.Message);
                return null;
            }
        }

        public async Task ResetRegistrationDetailsAsync()
        {
            // Clears contact, registration details, access token and shipping details, then
            // registers anonymously without the control-logic check. The anonymous step sees no
            // stored id and so really registers.
            try
            {
                await CentralDataStore.DeleteContactAsync();
                await CentralDataStore.DeleteRegistrationDetailsAsync();
                await MyAccount.DeleteAccessTokenAsync();
                await CentralDataStore.DeleteShippingDetailsAsync();
                await DoAnonymousRegistrationAsync(false);
            }
            catch (Exception ex)
            {
                _logger.Error("Exception in deleting registration details from DB : " + ex.Message);
            }
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// The token is read before de-registering because DeRegisterAsync deletes it on success.
        /// If de-registration fails, the stored id remains and DoAnonymousRegistrationAsync returns
        /// true without registering again.
        /// </summary>
        private async Task Handle4005ErrorResponseAsync()
        {
            _logger.Info($"Initiating de-registration followed by anonymous registration as the version update failed with error code 4005.");
            string accessToken = await MyAccount.GetAccessTokenAsync();
            await DeRegisterAsync(accessToken, false);
            await DoAnonymousRegistrationAsync(false);
        }

        private void GetAssetDeviceDetails(object sender, EventManagerArgs e)
        {
            // Scheduler event handler that blocks its thread until the asset lookup finishes.
            GetAssetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Subscribe to Scheduler Events
        /// </summary>
        private void SubscribeToSchedulerEvents()
        {
            // Reattaches handlers only for jobs the scheduler already holds, so retries and
            // notifications scheduled earlier still fire after a restart. Each one unregisters
            // first to avoid double subscription. An exception skips the remaining subscriptions,
            // including the helper's.
            try
            {
                _logger.Info($"Subscribe to Scheduler Events.");
                if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.UploadVersionRetry.ToString()).GetAwaiter().GetResult())
                {
                    // Subscribe to Event.
                    Agent.UnregisterForEvent(EScheduleEventName.UploadVersionRetry.ToString(), UploadVersionRetry);
                    Agent.RegisterForEvent(EScheduleEventName.UploadVersionRetry.ToString(), UploadVersionRetry);
                }

                if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheulerJobEventName.NotificationTriggerOOBE1hr.ToString()).GetAwaiter().GetResult())
                {
                    // Subscribe one hour notification
                    // Subscribe to Event.
                    Agent.UnregisterForEvent(EScheulerJobEventName.NotificationTriggerOOBE1hr.ToString(), ProcessOOBEOneHourjob);
                    Agent.RegisterForEvent(EScheulerJobEventName.NotificationTriggerOOBE1hr.ToString(), ProcessOOBEOneHourjob);
                }

                if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString()).GetAwaiter().GetResult())
                {
                    Agent.UnregisterForEvent(EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString(), ProcessOOBEWeeklyjob);
                    Agent.RegisterForEvent(EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString(), ProcessOOBEWeeklyjob);
                }

                // Subscribing for asset check since device for retail can be registered at the same time.
                if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheulerJobEventName.DeviceAssetService.ToString()).GetAwaiter().GetResult())
                {
                    Agent.UnregisterForEvent(EScheulerJobEventName.DeviceAssetService.ToString(), GetAssetDeviceDetails);
                    Agent.RegisterForEvent(EScheulerJobEventName.DeviceAssetService.ToString(), GetAssetDeviceDetails);
                }

                _registrationHelper.SubscribeToAgentRegistrationEvents();
            }
            catch (Exception ex)
            {
                _logger.Error($"Failed to subscribe to scheduler events. Error : {ex.Message}");
            }
        }

        private async Task RegisterUploadVersionRetryAsync()
        {
            // Creates the version-upload retry job only when no upload success is recorded and no
            // such job exists yet. The job runs every 1440 minutes (24 hours), on boot considering
            // the interval and with a WAN trigger.
            try
            {
                bool isUpdateVersionRegistrationSuccess = ExtensionUtility.GetBoolValueFromString(await CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ClientUploadVersionStaus), false);
                bool isSchedulerScheduled = await Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.UploadVersionRetry.ToString());
                if (!isUpdateVersionRegistrationSuccess && !isSchedulerScheduled)
                {
                    var schedulerConfiguration = new SchedulerConfiguration()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.OnBootConsideringInterval,
                        SecondaryTriggerConditions = new List<SecondaryTriggerCondition>() { SecondaryTriggerCondition.WAN },
                        TimeIntervalInMinutes = 1440
                    };
                    await Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.UploadVersionRetry.ToString());
                    Agent.UnregisterForEvent(EScheduleEventName.UploadVersionRetry.ToString(), UploadVersionRetry);
                    Agent.RegisterForEvent(EScheduleEventName.UploadVersionRetry.ToString(), UploadVersionRetry);
                }

            }
            catch (Exception ex)
            {
                _logger.Error("Error occurs while executing: Register UploadVersionRetry Error:" + ex.Message);
            }
        }

        private void UploadVersionRetry(object sender, EventManagerArgs e)
        {
            // Retries the version upload at most 5 times. Example: an empty counter reads as 0,
            // saves 1 and retries; a stored "4" saves 5 and retries; "5", or a non-numeric value,
            // resets the counter to "0" and removes the job.
            bool isUpdateVersionRegistrationSuccess = ExtensionUtility.GetBoolValueFromString(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.ClientUploadVersionStaus).GetAwaiter().GetResult(), false);
            if (!isUpdateVersionRegistrationSuccess)
            {
                string retryCount = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.UploadVersionRetryCount).GetAwaiter().GetResult();
                if (int.TryParse(string.IsNullOrEmpty(retryCount) ? "0" : retryCount, out int retryCountInt) && retryCountInt < 5)
                {
                    _logger.Debug($"Retry count for UpdateVersion : {retryCountInt}");
                    // The counter is saved before the attempt, so a failing upload still uses up
                    // one retry.
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.UploadVersionRetryCount, (retryCountInt + 1).ToString()).GetAwaiter().GetResult();
                    UpdateVersionAsync().GetAwaiter().GetResult();
                }
                else
                {
                    _logger.Debug($"Retry count for UpdateVersion : {retryCountInt}");
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.UploadVersionRetryCount, "0").GetAwaiter().GetResult();
                    Scheduler.UnRegisterAsync(EScheduleEventName.UploadVersionRetry.ToString()).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Creates Registration Retry scheduler job.
        /// </summary>
        private async Task CreateRegistrationRetryJobAsync()
        {
            // The retry interval is fixed at 30 minutes here. The job also has a WAN secondary
            // trigger.
            int timeIntervalInMinutes = 30;
            _logger.Info($"Scheduling Registration Retry | TimeInterval : {timeIntervalInMinutes} minutes.");

            SchedulerConfiguration schedulerConfiguration = new()
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.OnBootConsideringInterval,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition>() { SecondaryTriggerCondition.WAN },
                TimeIntervalInMinutes = timeIntervalInMinutes
            };

            await Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.RegistrationRetry.ToString());
        }

        /// <summary>
        /// Event to initiate a retry for Registration.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRegistrationRetryRaised(object sender, EventManagerArgs e)
        {
            // Skips the attempt when the TPM check failed but a TPM retry is configured. Otherwise
            // it runs RegisterAsync with an empty contact and blocks until it finishes.
            try
            {
                _logger.Info($"Event Triggered : {EScheduleEventName.RegistrationRetry}");

                var (tpmCheckStatus, isTpmRetryConfigured) = TpmHelper.CheckTpmStatusAsync(fromRegistrationFlow: false).GetAwaiter().GetResult();
                if (!tpmCheckStatus && isTpmRetryConfigured)
                {
                    _logger.Info("TPM retry is already set. Skipping registration attempt in half hour flow.");
                    return;
                }
                RegisterRequest registrationRequest = new RegisterRequest() { PrimaryContact = new CustomerContact() };
                // Raising the flag before registering makes a TPM-success event during this run
                // skip its own attempt.
                _isRegistrationInProgress = true;
                RegisterAsync(registrationRequest).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error($"Error occurred during event {EScheduleEventName.RegistrationRetry} : {ex.Message}");
            }
            finally
            {
                _isRegistrationInProgress = false;
            }
        }

        /// <summary>
        /// Stop Registration Retries by cancelling the event.
        /// </summary>
        private void StopRegistrationRetries()
        {
            // Removes both handlers and the scheduler job, so neither the 30-minute retry nor a
            // later TPM success starts another registration.
            _logger.Info("Stopping Subscriptions if any.");
            Agent.UnregisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);
            Agent.UnregisterForEvent(EScheduleEventName.RegistrationRetry.ToString(), OnRegistrationRetryRaised);
            Scheduler.UnRegisterAsync(EScheduleEventName.RegistrationRetry.ToString()).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Register
        /// </summary>
        /// <param name="registerRequest"></param>
        private RegisterResponse PerformRegistration(RegisterRequest registerRequest)
        {
            // Runs checks in order: primary contact, domain, privacy setting, service tag, then
            // the server call. Each failure returns this empty result, and some also log a result
            // code through the registration utility.
            var result = new RegisterResponse();

            try
            {
                if (registerRequest.PrimaryContact == null)
                {
                    _logger.Error("Primary Contact is not available for registration.");
                    return result;
                }

                if (!_certificateUtility.ValidateDomain(_registrationUrlRegistry.AssetRegistrationUrl))
                {
                    _logger.Error($"Invalid Domain for registration.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.InvalidDomain);
                    return result;
                }

                bool privacySetting;
                // Registration is blocked only when the setting parses as false. Example: "False"
                // blocks it; an empty or unparseable value lets it go on.
                bool isSetDataValue = bool.TryParse(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.PrivacySetting).GetAwaiter().GetResult(), out privacySetting);
                if (isSetDataValue && !privacySetting)
                {
                    _logger.Info("Privacy setting is FALSE for registration.");
                    _registrationUtility.LogRegistryInfo(RegistrationConstants.PrivacySettingNotExists);
                    return result;
                }

                var deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAwaiter().GetResult();
                // Unlike UpdateContactsAsync, the device details object itself is not checked for
                // null here.
                if (string.IsNullOrEmpty(deviceDetails.ServiceTag))
                {
                    _logger.Error("ServiceTag is Empty while Registering to server");
                    result.IsSuccess = false;
                    result.RegistrationId = string.Empty;
                    return result;
                }

                var response = _registrationHelper.Register(registerRequest);
                if (response == null)
                {
                    _logger.Warning($"No response received from server for registration.");
                    _logger.Error($"Could not complete registration.");
                    return result;
                }

                _logger.Info($"Received response from server for registration.");
                // Only the id and connection string are filled in and saved. The anonymous flag is
                // not set here.
                result.RegistrationId = response.RegistrationId;
                result.ConnectionString = new string(response.Device?.Provisioning?.ConnectionString);
                CentralDataStore.SaveRegistrationDetailsAsync(result).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                _logger.Error($"Unexpected exception occurred during registration: {ex.Message}");
                _registrationUtility.LogRegistryInfo(RegistrationConstants.UnKownSystemError);
            }

            return result;
        }

        /// <summary>
        /// ProcessOOBEjob
        /// </summary>
        private void ProcessOOBEOneHourjob(object sender, EventManagerArgs e)
        {
            ProcessingOOBEEvent();
        }

        /// <summary>
        /// ProcessOOBEjob
        /// </summary>
        private void ProcessOOBEWeeklyjob(object sender, EventManagerArgs e)
        {
            ProcessingOOBEEvent();
        }

        /// <summary>
        /// Processing of OOBE job
        /// </summary>
        private void ProcessingOOBEEvent()
        {
            // The three lookups run first. Only a retail-tagged device goes on. If it is not yet
            // retail-registered and concierge is supported, the notification is processed.
            // Otherwise the notification and its takeover are deleted and the weekly job is
            // removed. Non-retail devices get nothing.
            var wacNotificationBehavior = NotificationManager.GetWacNotificationDetailsAsync(ENotificationName.WACOOBE).ConfigureAwait(false).GetAwaiter().GetResult();
            var assetInfo = CentralDataStore.GetAssetDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            var isConciergeSupported = PolicyProcessor.GetFeatureStateAsync(EFeatureName.ConciergePendingUpdate).ConfigureAwait(false).GetAwaiter().GetResult();
            // Processing OOBE if retails tag is true and user has not registered yet
            if (assetInfo.RetailInfo.RetailTag)
            {
                if (!assetInfo.RetailInfo.RetailTagRegistration && isConciergeSupported)
                {
                    NotificationManager.ProcessNotificationAsync(ENotificationName.WACOOBE, "").ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else
                {
                    NotificationManager.DeleteNotificationAsync(ENotificationName.WACOOBE, "").ConfigureAwait(false).GetAwaiter().GetResult();
                    // A null notification detail passes a null type id.
                    NotificationManager.DeleteNotificationAndTakeOverAsync(wacNotificationBehavior?.NotificationTypeId).ConfigureAwait(false).GetAwaiter().GetResult();
                    Scheduler.UnRegisterAsync(EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
        }

        /// <summary>
        /// Retry GetAssetDetails
        /// </summary>
        private void RetryAssetDetails()
        {
            // Reschedules the asset job at most 5 times. Example: an empty counter reads as 0,
            // registers the job and saves 1; "5" does nothing. The counter is never reset here.
            string retryCount = CentralDataStore.GetAppSettingsValueAsync(EAppSetting.GetAssetRetryCount).ConfigureAwait(false).GetAwaiter().GetResult();

            if (int.TryParse(string.IsNullOrEmpty(retryCount) ? "0" : retryCount, out int retryCountInt) && retryCountInt < 5)
            {
                // In case of failure at Time of Registration, Registering the DeviceAssetService job again.
                SchedulerConfiguration schedulerConfiguration = new()
                {
                    PrimaryTriggerCondition = PrimaryTriggerCondition.Unscheduled,
                    TimeIntervalInMinutes = 1440,
                };
                // The job is unscheduled with a 1440-minute interval. The 0 and false arguments
                // are passed as given.
                Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheulerJobEventName.DeviceAssetService.ToString(), 0, false).ConfigureAwait(false).GetAwaiter().GetResult();
                CentralDataStore.SaveAppSettingValueAsync(EAppSetting.GetAssetRetryCount, (retryCountInt + 1).ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Register for OOBE Notification
        /// </summary>
        /// <param name="assetDetails"></param>
        private void RegisterOOBE(List<AssetDetails> assetDetails)
        {
            // With the retail feature on, notifications are scheduled only when every asset is
            // retail-tagged and not registered and no first-notification time is stored. The
            // stored time is read again for each asset.
            var isOOBEWithRetailSupported = PolicyProcessor.GetFeatureStateAsync(EFeatureName.RetailOOBENotification).ConfigureAwait(false).GetAwaiter().GetResult();
            if (!isOOBEWithRetailSupported)
            {
                _logger.Info("OOBEActionCard feature is disabled");
            }
            else
            {
                // Need to check for all the devices.
                bool isOOBENotificationRequired = assetDetails.TrueForAll((AssetDetails x) => x.RetailInfo.RetailTag && !x.RetailInfo.RetailTagRegistration && string.IsNullOrEmpty(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.OOBEFirstNotificationTime).ConfigureAwait(false).GetAwaiter().GetResult()));
                // TrueForAll gives true for an empty list. Once a first-notification time is
                // stored, later calls give false and do not reschedule.
                if (isOOBENotificationRequired)
                {
                    // registering for OOBE Events
                    SchedulerConfiguration schedulerConfiguration = new()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.Unscheduled,
                        TimeIntervalInMinutes = 60,
                    };

                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheulerJobEventName.NotificationTriggerOOBE1hr.ToString(), 0, false).ConfigureAwait(false).GetAwaiter().GetResult();
                    // Unlike SubscribeToSchedulerEvents, these subscriptions are added without
                    // unregistering first.
                    Agent.RegisterForEvent(EScheulerJobEventName.NotificationTriggerOOBE1hr.ToString(), ProcessOOBEOneHourjob);

                    // Recording this time is what stops RegisterOOBE from scheduling the
                    // notification jobs again.
                    CentralDataStore.SaveAppSettingValueAsync(EAppSetting.OOBEFirstNotificationTime, DateTime.Now.ToUnixTimeStamp().ToString()).ConfigureAwait(false).GetAwaiter().GetResult();
                    // Scheduling the weekly event after 7 days
                    schedulerConfiguration = new()
                    {
                        PrimaryTriggerCondition = PrimaryTriggerCondition.OnBoot,
                        TimeIntervalInMinutes = 10080,
                    };
                    // 10080 minutes is the 7 days the comment above mentions. This job triggers on
                    // boot.
                    Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString(), 0, false).ConfigureAwait(false).GetAwaiter().GetResult();
                    Agent.RegisterForEvent(EScheulerJobEventName.NotificationTriggerOOBEweekly.ToString(), ProcessOOBEWeeklyjob);
                }
            }
        }

        private void OnTpmDeviceRegistrationSuccess(object sender, EventManagerArgs e)
        {
            // Runs the pending registration once and then unsubscribes. When it skips because
            // another registration is running, the subscription stays so a later event can still
            // try.
            _logger.Info($"Event Triggered : {ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString()}");
            if (_isRegistrationInProgress)
            {
                _logger.Warning("Registration is already in progress. Skipping registration attempt.");
                return;
            }
            PerformPendingRegistrationAsync().GetAwaiter().GetResult();
            Agent.UnregisterForEvent(ETpmHelperEvents.TpmDeviceRegistrationSuccess.ToString(), OnTpmDeviceRegistrationSuccess);
        }

        #endregion
    }
}
