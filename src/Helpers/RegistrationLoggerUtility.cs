/*
 * Records the outcome of a registration attempt in the system state log, tagged with the device
 * name and the local time. The success status is logged as information under the agent owner. Any
 * other status first uploads a standard debug log marked as a registration failure, then logs an
 * error under the updater owner. The data store and upload plugins are resolved through the plugin
 * resolver on each use, with the agent captured at construction.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.AddLogger;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.ServiceRegistry;
using Torritix.SupportAssist.Client.Utilities;
using Torritix.SupportAssist.Client.Utilities.StateLogger;
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    public class RegistrationLoggerUtility : IRegistrationLoggerUtility
    {
        #region Private Members

        /// <summary>
        /// Instance members
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetLogger(typeof(RegistrationLoggerUtility));
        private readonly IAgent _agent;
        private readonly ISystemStateLogger _systemStateLogger;
        private readonly IPluginResolver _pluginResolver;
        /// <summary>
        /// Resolved on each access rather than stored.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;

        private IFileUpload FileUpload => _pluginResolver.GetInternalPlugin(_agent, typeof(IFileUpload)) as IFileUpload;

        #endregion
        public RegistrationLoggerUtility(IPluginResolver pluginResolver, ISystemStateLogger systemStateLogger)
        {
            // The agent is read from RegistrationManager once, when the object is constructed.
            _agent = RegistrationManager.Agent;
            _pluginResolver = pluginResolver;
            _systemStateLogger = systemStateLogger;
        }

        /// <summary>
        /// Exceptions, including a failed upload, are caught and logged rather than passed to the
        /// caller.
        /// </summary>
        public void LogRegistryInfo(RegistrationStatus registrationStatus)
        {
            try
            {
                //Added device Name
                DeviceDetails deviceDetails = CentralDataStore.GetDeviceDetailsAsync().GetAsyncResult();

                //If Unknown is recieved as error code
                if (string.Equals(registrationStatus.Code, "UNKNOWN", StringComparison.InvariantCultureIgnoreCase))
                {
                    // An UNKNOWN code in any letter case is replaced in the passed status object
                    // itself, so the caller sees the mapped code afterwards.
                    registrationStatus.Code = RegistrationConstants.UnKownSystemError.Code;
                    registrationStatus.Description = RegistrationConstants.UnKownSystemError.Description;
                }

                // StatusCode joins code and description as "code : description".
                var registryStateInfo = new RegistryStateInfo()
                {
                    StatusCode = registrationStatus.Code + " : " + registrationStatus.Description,
                    Time = DateTime.Now,
                    InstanceID = deviceDetails?.DeviceName
                };

                // Success is decided by an exact, case-sensitive match with the success code.
                if (registrationStatus.Code == RegistrationConstants.SuccessCode.Code)
                {
                    _systemStateLogger.LogRegistryState(JsonSerializer.Serialize(registryStateInfo), LogOwners.Agent, SystemStateLogLevel.Information);
                }
                else
                {
                    var debugLogsRequest = CommonUtility.GetDebugLogInfo(EDebugLogType.StandardLog);
                    debugLogsRequest.IsRegistrationFailure = true;
                    List<DebugLogsRequest> logsInfo = new List<DebugLogsRequest>() { debugLogsRequest };
                    // The upload result is discarded, and the state log entry is written only
                    // after the upload call returns.
                    _ = FileUpload.UploadDebugLogsAsync(logsInfo).GetAsyncResult();
                    _systemStateLogger.LogRegistryState(JsonSerializer.Serialize(registryStateInfo), LogOwners.Updater, SystemStateLogLevel.Error);
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception while Logging Registry Info : {ex.Message}");
            }
        }
    }
}
