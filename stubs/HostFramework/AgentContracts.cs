// Stand-in for the host's Torritix.SupportAssist.Client.AgentContracts, written from the plug-in's calls:
// the published interface of the plug-in and the interfaces of the host plug-ins it resolves.
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Notification;

namespace Torritix.SupportAssist.Client.AgentContracts
{
    /// <summary>The Registration plug-in's published interface: its public jobs.</summary>
    public interface IRegistrationManager
    {
        AgentPluginInfo GetAgentPluginInfo();
        void OnStartPlugin();
        void OnStopPlugin();
        Task<EServiceType> GetServiceTypeAsync();
        Task NotifyAsync(BaseCommand eventMessage);
        Task NotifyAsync(MessageResponse eventMessage);
        Task PerformPendingRegistrationAsync();
        Task<RegisterResponse> RegisterAsync(RegisterRequest registerRequest);
        Task<bool> DeRegisterAsync(string accessToken, bool isForce = false);
        Task<List<CustomerContact>> GetContactsAsync(string accessToken);
        Task<RegisterResponse> UpdateContactsAsync(Customer contacts, string accessToken, bool isActualUpdate = true, bool isForce = false);
        Task<bool> DoAnonymousRegistrationAsync(bool shouldCheckControlLogic, bool doRegistrationEvenUserIsDeregistered = false);
        Task UpdateVersionAsync();
        Task<List<AssetDetails>> GetAssetDeviceDetailsAsync();
        Task<TorritixConnectDetails> GetTorritixConnectPasscodeAsync(string accessToken = null!);
        Task ResetRegistrationDetailsAsync();
    }

    public interface ICentralDataStore
    {
        Task<EProjectType> GetSubClientTypeAsync();
        Task<InstallDetails> GetInstallDetailsAsync();
        Task<DeviceDetails> GetDeviceDetailsAsync();
        Task<RegisterResponse> GetRegistrationDetailsAsync();
        Task SaveRegistrationDetailsAsync(RegisterResponse registerResponse);
        Task DeleteRegistrationDetailsAsync();
        Task<List<CustomerContact>> GetContactDetailsAsync();
        Task DeleteContactAsync();
        Task DeleteShippingDetailsAsync();
        Task<string> GetAppSettingsValueAsync(EAppSetting setting);
        Task<bool> SaveAppSettingValueAsync(EAppSetting setting, string? value, bool encrypt = false);
        Task<string> GetDeploymentDetailsAsync(EAppSetting setting);
        Task<bool> SaveDeploymentDetailsAsync(EAppSetting setting, string? value, bool encrypt = false);
        Task<bool> DeleteDeploymentDetailsAsync(EAppSetting setting);
        Task<bool> SavePreferenceValueAsync(EPreference preference, string value);
        Task<bool> SaveSiteConfigSettingValueAsync(ESiteConfigSettings setting, string value);
        Task<AssetDetails> GetAssetDetailsAsync();
        Task SaveAssetDetailsAsync(AssetDetails? assetDetails);
        Task SaveTorritixConnectDetailsAsync(TorritixConnectDetails details);
        Task SaveRegistrationErrorAsync(RegistrationError error);
        Task<List<string>> GetSupportedLanguagesAsync();
    }

    public interface IMyAccount
    {
        Task<string> GetAccessTokenAsync();
        Task DeleteAccessTokenAsync();
        Task LogoutAsync();
        Task<long> GetServerTimeAsync(bool reset = false);
        Task ClearServerTimeAsync();
    }

    public interface IScheduler
    {
        Task<bool> IsScheduledCriteriaAvailableAsync(string jobName);
        Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobName, decimal delayInMinutes = 0, bool runNow = true);
        Task<bool> UnRegisterAsync(string jobName);
    }

    public interface ITpmHelper
    {
        Task<(bool IsTpmRegistrationDone, bool IsTpmRetrySet)> CheckTpmStatusAsync(bool fromRegistrationFlow = true);
        Task DisableTpmStatusAsync();
        Task ReRegisterAsync();
        Task<string> GetSignedDataAsync(string data);
        Task<string> GetDecryptedDataAsync(string data);
    }

    public interface IPolicyManager
    {
        Task<bool> GetFeatureStateAsync(EFeatureName featureName);
        Task<bool> CheckControlLogicAsync(ERenewablePeriodFlow flow);
    }

    public interface IFileUpload
    {
        Task<bool> UploadDebugLogsAsync(List<DebugLogsRequest> logs);
        Task<bool> UploadTpmFailureDebugLogsAsync();
    }

    public interface INotificationManager
    {
        Task<WacNotificationBehavior> GetWacNotificationDetailsAsync(ENotificationName name);
        Task ProcessNotificationAsync(ENotificationName name, string data);
        Task DeleteNotificationAsync(ENotificationName name, string data);
        Task DeleteNotificationAndTakeOverAsync(string? notificationTypeId);
    }
}
