#nullable disable
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Plugin.Registration.Extensions;
using Torritix.SupportAssist.Client.Plugin.Registration.Tasks;
using Torritix.SupportAssist.Client.RestFramework;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// Methods for handling device registration
    /// This class implements interface for commercial client
    /// </summary>
    public class JwtRegistrationHelper : IRegistrationHelper
    {
        #region Private Fields

        /// <summary>
        /// Logger instance to log debug and error messages
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(JwtRegistrationHelper));
        private readonly IAgent _agent;
        private readonly IRestClient _restClient;
        private readonly IPluginResolver _pluginResolver;
        private readonly IJwtTaskManager _jwtTaskManager;        
        private readonly IRegistrationKeyProvider _registrationKeyProvider;

        /// <summary>
        /// Each access resolves the plugin again through the resolver, and nothing is cached. The
        /// `as` cast yields null if the resolved plugin does not implement the interface.
        /// </summary>
        private IMyAccount MyAccount => _pluginResolver.GetInternalPlugin(_agent, typeof(IMyAccount)) as IMyAccount;
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;
        private IScheduler Scheduler => _pluginResolver.GetInternalPlugin(_agent, typeof(IScheduler)) as IScheduler;
        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="JwtRegistrationHelper"/>
        /// </summary>
        public JwtRegistrationHelper(IPluginResolver pluginResolver, IJwtTaskManager jwtTaskManager, IRestClient restClient, IRegistrationKeyProvider registrationKeyProvider)
        {
            // The agent is read from RegistrationManager once, at construction. It must already be
            // set before this helper is created.
            _agent = RegistrationManager.Agent;
            _restClient = restClient;
            _pluginResolver = pluginResolver;
            _jwtTaskManager = jwtTaskManager;
            _registrationKeyProvider = registrationKeyProvider;
        }

        #endregion Public Constructors

        #region Internal Methods

        /// <summary>
        /// Gets the access token
        /// </summary>
        /// <returns>access token</returns>
        public string GetAccessToken()
        {
            // This blocks the calling thread until the token task completes.
            return MyAccount.GetAccessTokenAsync().GetAsyncResult();
        }

        /// <summary>
        /// Method to handle new registration
        /// </summary>
        public ClientDto Register(RegisterRequest registerRequest)
        {
            return _jwtTaskManager.NewRegistrationTask.NewRegistration();
        }

        /// <summary>
        /// Method to handle device de-registration
        /// </summary>
        /// <param name="accessToken">Access token to be included in the request headers.</param>
        /// <param name="isTriggeredFromUI">true if triggered user interface</param>
        public DeRegisterDto DeRegister(string accessToken, bool isTriggeredFromUI)
        {
            // Only a non-null result from the deregistration task counts as success. Any other
            // outcome returns null, not a DeRegisterDto.
            if (_jwtTaskManager.DeregistrationTask.DeRegister(accessToken) != null)
            {
                _logger.Info("Device has been deregistered successfully.");
                return new DeRegisterDto()
                {
                    RegistrationStatus = "deregistered"
                };
            }
            _logger.Info("Failed to DeRegister.");
            return null;
        }

        /// <summary>
        /// Gets device details; not supported for commercial client
        /// </summary>
        /// <returns>empty list</returns>
        public List<AssetResponse> GetAssetDeviceDetails(DeviceDetails deviceDetails)
        {
            _logger.Info("Get Asset Device Details is not supported in Commercial.");
            return new List<AssetResponse>();
        }

        /// <summary>
        /// Get contact details
        /// </summary>
        /// <param name="accessToken">Access token to be included in the request headers.</param>
        public ClientDto GetContactDetails(string accessToken)
        {
            _logger.Info("Get Contact Details.");
            List<CustomerContact> contacts = CentralDataStore.GetContactDetailsAsync().GetAsyncResult();
            // A null list means nothing is stored, and the result is then null rather than a
            // ClientDto with empty contacts.
            if (contacts == null)
            {
                _logger.Info("Contact Details not found in the db.");
                return null;
            }
            // The first stored contact is primary and the second is secondary, and any further
            // contacts are ignored. An empty list still yields a ClientDto, with ToContactDto
            // called on null for both.
            CustomerContact primaryContact = contacts.Count > 0 ? contacts[0] : null;
            CustomerContact secondaryContact = contacts.Count > 1 ? contacts[1] : null;
            return new ClientDto()
            {
                PrimaryContact = primaryContact.ToContactDto(),
                SecondaryContact = secondaryContact.ToContactDto()
            };
        }

        /// <summary>
        /// Method to send update contacts request to device manager
        /// </summary>
        /// <param name="contacts">contact details to be send in the request</param>
        /// <param name="registrationDetails">available registration details</param>
        /// <param name="deviceDetails">available device details</param>
        /// <param name="accessToken">Access token to be included in the request headers.</param>
        /// <param name="isAnonymousToActualUpdate">true, when client becomes active from anonymous mode</param>
        /// <param name="isForce">true, if the update has to happen even if the data is same</param>
        /// <param name="errorCode">error code received from device manager</param>
        /// <returns>updated contact data after request</returns>
        public ClientDto UpdateContacts(Customer contacts, RegisterResponse registrationDetails, DeviceDetails deviceDetails, string accessToken, bool isAnonymousToActualUpdate, bool isForce, out string errorCode)
        {
            errorCode = string.Empty;
            _logger.Info("Update Contacts is not supported in Commercial.");
            return null;
        }

        /// <summary>
        /// Method to handle anonymous registration
        /// </summary>
        public ClientDto RegisterAnonymous()
        {
            _logger.Info("Anonymous registration is not supported in Commercial.");
            return null;
        }

        /// <summary>
        /// Gets torritix connect passcode only(won't get registration information to avoid request from DSR to DM)
        /// </summary>
        /// <param name="torritixConnectUrl">torritix connect url</param>
        /// <param name="authToken">jwt</param>
        /// <returns></returns>
        public TorritixConnectResponse GetTorritixConnectPasscode(string torritixConnectUrl, string authToken)
        {
            Dictionary<string, string> headers = GetTorritixConnectHeader();
            // An empty header set means no JWT was available, so the request is not sent.
            if (headers.Count == 0)
            {
                _logger.Error("Failed to fetch Torritix Connect Passcodes.");
                return null;
            }
            var installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // The null-conditional means missing device details send a null DeviceID instead of
            // throwing.
            string serviceTag = CentralDataStore.GetDeviceDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult()?.ServiceTag;
            var projectType = CentralDataStore.GetSubClientTypeAsync().GetAsyncResult();
            Dictionary<string, string> queryParams = new()
            {
                { "ClientVersion", installDetails.Version },
                { "SubClientType", projectType.ToString() },
                { "DeviceID", serviceTag }
            };
            // The client version, sub client type and service tag travel as query parameters, not
            // headers.
            var accessCode = _restClient.GetResponse<TorritixConnectResponse>(torritixConnectUrl, headers, queryParams, out var errorCode);

            // A non-empty error code counts as failure even when a response body was returned.
            if (accessCode == null || !string.IsNullOrEmpty(errorCode))
            {
                _logger.Warning($"Failed to get Torritix Connect Pass-Code. Error Code : {errorCode}");
                return null;
            }
            accessCode.SatcStatus = "NA";//In Pro, DSR is making register API call{begining of saveregister} to DM. so that satc status is send as part of registration info.
            return accessCode;
        }
        /// <summary>
        /// Update registration version to device manager.
        /// </summary>
        /// <param name="errorCode">error code received while updating registration version.</param>
        /// <returns></returns>
        public ClientDto UpdateVersion(out string errorCode)
        {
            return _jwtTaskManager.RegistrationUpdateTask.RegistrationUpdate(out  errorCode);
        }
        /// <summary>
        /// Subscribes to device deactivation event triggered by other plugins.
        /// </summary>
        public void SubscribeToAgentRegistrationEvents()
        {
            _logger.Info("Subscribing to Agent Registration Events.");
            // Each event is paired with the same handler method in
            // UnsubscribeToAgentRegistrationEvents. Both lists must stay in step, or a handler
            // stays subscribed.
            _agent.RegisterForEvent(ECentralDataStoreEvents.OnDeviceDeactivated.ToString(), OnDeviceDeactivated);
            _agent.RegisterForEvent(EScheduleEventName.KeyExchangeRaised.ToString(), OnHalfYearlyKeyExchangeRaised);
            _agent.RegisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
        }
        /// <summary>
        /// Unsubscribes to device deactivation event triggered by other plugins.
        /// </summary>
        public void UnsubscribeToAgentRegistrationEvents()
        {
            _logger.Info("Unsubscribing to Agent Registration Events.");
            _agent.UnregisterForEvent(ECentralDataStoreEvents.OnDeviceDeactivated.ToString(), OnDeviceDeactivated);
            _agent.UnregisterForEvent(EScheduleEventName.KeyExchangeRaised.ToString(), OnHalfYearlyKeyExchangeRaised);
            _agent.UnregisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
        }
        #endregion Internal Methods

        #region Private Methods

        /// <summary>
        /// Executes actions when a device deactivates.
        /// </summary>
        /// <param name="sender">Object that triggered the event.</param>
        /// <param name="e">Event manager args.</param>
        private void OnDeviceDeactivated(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {ECentralDataStoreEvents.OnDeviceDeactivated}");
            // Deactivation drops all three subscriptions, including this handler, so no key
            // exchange runs for a deactivated device.
            UnsubscribeToAgentRegistrationEvents();
        }

        private void OnHalfYearlyKeyExchangeRaised(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {EScheduleEventName.KeyExchangeRaised}");
            // The retry job is created before the first attempt, so a failed attempt already has a
            // 30-minute schedule behind it. A successful attempt removes that job in
            // DoHalfyearlyKeyExchangeAsync.
            CreateHalfYearlyKeyExchangeRetrySchedule();
            DoHalfyearlyKeyExchangeAsync().GetAsyncResult();
        }
        private Dictionary<string, string> GetTorritixConnectHeader()
        {
            Dictionary<string, string> headers = new Dictionary<string, string>();
            var installDetails = CentralDataStore.GetInstallDetailsAsync().GetAsyncResult();
            // The gateway key is chosen by the installed build, so it is always added before the
            // JWT check.
            string gateWayKey = _registrationKeyProvider.GetSatdGatewayApiKey(installDetails.Build);
            headers.Add("apiKey", gateWayKey);
            string jwt = MyAccount.GetAccessTokenAsync().GetAsyncResult();
            if (string.IsNullOrEmpty(jwt))
            {
                _logger.Warning("JWT could not be retrieved.");
                // A new empty dictionary is returned rather than the partially filled one, which
                // already holds the apiKey. Callers treat Count == 0 as failure.
                return new Dictionary<string, string>();
            }
            headers.Add("Authorization", $"Bearer {jwt}");
            return headers;
        }

        private void CreateHalfYearlyKeyExchangeRetrySchedule()
        {
            _logger.Info($"Attempting to create {EScheduleEventName.KeyExchange} job.");
            // An existing KeyExchange job is left as is, so a repeated KeyExchangeRaised does not
            // reset a retry that is already running.
            if (Scheduler.IsScheduledCriteriaAvailableAsync(EScheduleEventName.KeyExchange.ToString()).GetAsyncResult())
            {
                _logger.Info($"{EScheduleEventName.KeyExchange} already exists.");
                return;
            }
            // Retries repeat every 30 minutes until an exchange succeeds.
            int timeInterval = 30;
            _logger.Info($"Scheduling Identity Change Key Exchange Retry | TimeInterval : {timeInterval} minutes.");
            var schedulerConfiguration = new SchedulerConfiguration()
            {
                PrimaryTriggerCondition = PrimaryTriggerCondition.RepeatTypeSchedule,
                SecondaryTriggerConditions = new List<SecondaryTriggerCondition>() { SecondaryTriggerCondition.RepeatIntervalMinutes },
                TimeIntervalInMinutes = timeInterval
            };
            Scheduler.RegisterOrUpdateAsync(schedulerConfiguration, EScheduleEventName.KeyExchange.ToString(), 0, false).GetAsyncResult();
        }
        private void OnHalfYearlyKeyExchange(object sender, EventManagerArgs e)
        {
            _logger.Info($"Event Triggered : {EScheduleEventName.KeyExchange}");
            // The handler unregisters itself before running the exchange, so further KeyExchange
            // events are not handled while an attempt is in progress. A failed attempt subscribes
            // it again.
            _agent.UnregisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
            DoHalfyearlyKeyExchangeAsync().GetAsyncResult();
        }

        private async Task DoHalfyearlyKeyExchangeAsync()
        {
            var halfYearlyKeyExchangeResponse = await _jwtTaskManager.IdentityChangeTask.HalfYearlyKeyExchangeAsync();
            if (halfYearlyKeyExchangeResponse == null)
            {
                _logger.Info("IdentityChange Key Exchange | FAILURE.");
                // Unregistering before registering keeps the handler at one subscription. This
                // path is also reached from OnHalfYearlyKeyExchangeRaised, where the handler may
                // still be registered.
                _agent.UnregisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
                _agent.RegisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
            }
            else
            {
                _logger.Info("IdentityChange Key Exchange | SUCCESS.");
                // On success, both the handler and the scheduled retry job are removed, so no
                // further retries fire until the next KeyExchangeRaised.
                _agent.UnregisterForEvent(EScheduleEventName.KeyExchange.ToString(), OnHalfYearlyKeyExchange);
                await Scheduler.UnRegisterAsync(EScheduleEventName.KeyExchange.ToString());
            }
        }
        #endregion Private Methods
    }
}
