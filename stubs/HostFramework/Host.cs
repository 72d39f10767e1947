// Stand-ins for the SupportAssist agent and the host plug-ins that the Registration plug-in resolves.
// Plain, in memory, no timers and no device: they let the plug-in's code run as the agent would load it.
using System.Text.Json;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.SupportAssist.Client.AgentContracts;
using Torritix.SupportAssist.Client.DomainModel;
using Torritix.SupportAssist.Client.DomainModel.Notification;
using Torritix.SupportAssist.Client.Logger;
using Torritix.SupportAssist.Client.Utilities;

namespace Torritix.SupportAssist.Client.Host
{
    /// <summary>The device's state as the agent's plug-ins keep it, loaded from a JSON file.</summary>
    public class HostState
    {
        public EProjectType SubClientType { get; set; }
        public InstallDetails InstallDetails { get; set; } = new();
        public DeviceDetails DeviceDetails { get; set; } = new();
        public RegisterResponse? RegistrationDetails { get; set; }
        public List<CustomerContact>? Contacts { get; set; }
        public ShippingDetailsDto? ShippingDetails { get; set; }
        public Dictionary<string, string> AppSettings { get; set; } = new();
        public Dictionary<string, string> DeploymentDetails { get; set; } = new();
        public Dictionary<string, string> Preferences { get; set; } = new();
        public Dictionary<string, string> SiteConfigSettings { get; set; } = new();
        public AssetDetails? AssetDetails { get; set; }
        public TorritixConnectDetails? TorritixConnectDetails { get; set; }
        public RegistrationError? RegistrationError { get; set; }
        public List<string> SupportedLanguages { get; set; } = new();
        public string? AccessToken { get; set; }
        public Dictionary<EFeatureName, bool> Features { get; set; } = new();
        public bool IsRenewablePeriod { get; set; }
        public Dictionary<string, SchedulerConfiguration> ScheduledJobs { get; set; } = new();
    }

    /// <summary>Stand-in for the agent: holds the host plug-ins by interface and carries events by name.</summary>
    public class Agent : IAgent
    {
        private readonly ILogger _logger = LogManager.GetLogger(typeof(Agent));
        private readonly Dictionary<Type, object> _plugins = new();
        private readonly Dictionary<string, List<EventHandler<EventManagerArgs>>> _handlers = new();

        /// <summary>An agent holding every host plug-in, all on the one state.</summary>
        public static Agent WithHostPlugins(HostState state) => new Agent()
            .Add<ICentralDataStore>(new CentralDataStore(state))
            .Add<IMyAccount>(new MyAccount(state))
            .Add<IScheduler>(new Scheduler(state))
            .Add<IPolicyManager>(new PolicyManager(state))
            .Add<ITpmHelper>(new TpmHelper())
            .Add<IFileUpload>(new FileUpload())
            .Add<INotificationManager>(new NotificationManager());

        public Agent Add<T>(T plugin) where T : class
        {
            _plugins[typeof(T)] = plugin;
            return this;
        }

        public object? GetPlugin(Type type) => _plugins.GetValueOrDefault(type);

        public T? Plugin<T>() where T : class => GetPlugin(typeof(T)) as T;

        public void RegisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                if (!_handlers.TryGetValue(eventName, out var handlers))
                {
                    _handlers[eventName] = handlers = new();
                }
                handlers.Add(handler);
            }
        }

        public void UnregisterForEvent(string eventName, EventHandler<EventManagerArgs> handler)
        {
            lock (_handlers)
            {
                _handlers.GetValueOrDefault(eventName)?.Remove(handler);
            }
        }

        public int SubscriberCount(string eventName)
        {
            lock (_handlers)
            {
                return _handlers.GetValueOrDefault(eventName)?.Count ?? 0;
            }
        }

        public List<string> SubscribedEvents()
        {
            lock (_handlers)
            {
                return _handlers.Where(h => h.Value.Count > 0).Select(h => $"{h.Key} x{h.Value.Count}").ToList();
            }
        }

        /// <summary>Calls the handlers of the event, as the scheduler and the plug-ins do; what a handler throws is logged.</summary>
        public void RaiseEvent(string eventName)
        {
            List<EventHandler<EventManagerArgs>> handlers;
            lock (_handlers)
            {
                handlers = _handlers.GetValueOrDefault(eventName)?.ToList() ?? new();
            }
            _logger.Info($"Raising {eventName} to {handlers.Count} handler(s).");
            foreach (var handler in handlers)
            {
                try
                {
                    handler(this, new EventManagerArgs());
                }
                catch (Exception ex)
                {
                    _logger.Error($"Handler of {eventName} failed: {ex.Message}");
                }
            }
        }
    }

    /// <summary>Stand-in for the CentralDataStore plug-in: the state in memory; a Get of what was never saved is empty.</summary>
    public class CentralDataStore(HostState state) : ICentralDataStore
    {
        private HostState State { get; } = state;

        public static HostState Load(string path) =>
            JsonSerializer.Deserialize<HostState>(File.ReadAllText(path), JsonSerializerOptionsUtility.JsonSerializeEncoderOptions())!;

        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(State.SubClientType);
        public Task<InstallDetails> GetInstallDetailsAsync() => Task.FromResult(State.InstallDetails);
        public Task<DeviceDetails> GetDeviceDetailsAsync() => Task.FromResult(State.DeviceDetails);
        public Task<RegisterResponse> GetRegistrationDetailsAsync() => Task.FromResult(State.RegistrationDetails ?? new RegisterResponse());
        public Task SaveRegistrationDetailsAsync(RegisterResponse registerResponse) => Done(() => State.RegistrationDetails = registerResponse);
        public Task DeleteRegistrationDetailsAsync() => Done(() => State.RegistrationDetails = null);
        public Task<List<CustomerContact>> GetContactDetailsAsync() => Task.FromResult(State.Contacts ?? new List<CustomerContact>());
        public Task DeleteContactAsync() => Done(() => State.Contacts = null);
        public Task DeleteShippingDetailsAsync() => Done(() => State.ShippingDetails = null);
        public Task<string> GetAppSettingsValueAsync(EAppSetting setting) => Get(State.AppSettings, setting.ToString());
        public Task<bool> SaveAppSettingValueAsync(EAppSetting setting, string? value, bool encrypt = false) => Set(State.AppSettings, setting.ToString(), value);
        public Task<string> GetDeploymentDetailsAsync(EAppSetting setting) => Get(State.DeploymentDetails, setting.ToString());
        public Task<bool> SaveDeploymentDetailsAsync(EAppSetting setting, string? value, bool encrypt = false) => Set(State.DeploymentDetails, setting.ToString(), value);
        public Task<bool> DeleteDeploymentDetailsAsync(EAppSetting setting) => Set(State.DeploymentDetails, setting.ToString(), null);
        public Task<bool> SavePreferenceValueAsync(EPreference preference, string value) => Set(State.Preferences, preference.ToString(), value);
        public Task<bool> SaveSiteConfigSettingValueAsync(ESiteConfigSettings setting, string value) => Set(State.SiteConfigSettings, setting.ToString(), value);
        public Task<AssetDetails> GetAssetDetailsAsync() => Task.FromResult(State.AssetDetails ?? new AssetDetails());
        public Task SaveAssetDetailsAsync(AssetDetails? assetDetails) => Done(() => State.AssetDetails = assetDetails);
        public Task SaveTorritixConnectDetailsAsync(TorritixConnectDetails details) => Done(() => State.TorritixConnectDetails = details);
        public Task SaveRegistrationErrorAsync(RegistrationError error) => Done(() => State.RegistrationError = error);
        public Task<List<string>> GetSupportedLanguagesAsync() => Task.FromResult(State.SupportedLanguages);

        private static Task<string> Get(Dictionary<string, string> values, string key) => Task.FromResult(values.GetValueOrDefault(key)!);

        private static Task<bool> Set(Dictionary<string, string> values, string key, string? value)
        {
            if (value == null)
            {
                return Task.FromResult(values.Remove(key));
            }
            values[key] = value;
            return Task.FromResult(true);
        }

        private static Task Done(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }

    /// <summary>Stand-in for the MyAccount plug-in: the signed-in user's token from the state, and the server time.</summary>
    public class MyAccount(HostState state) : IMyAccount
    {
        public Task<string> GetAccessTokenAsync() => Task.FromResult(state.AccessToken!);
        public Task DeleteAccessTokenAsync() => LogoutAsync();
        public Task LogoutAsync()
        {
            state.AccessToken = null;
            return Task.CompletedTask;
        }
        public Task<long> GetServerTimeAsync(bool reset = false) => Task.FromResult(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        public Task ClearServerTimeAsync() => Task.CompletedTask;
    }

    /// <summary>Stand-in for the Scheduler plug-in: jobs by name with their configuration; it fires nothing itself.</summary>
    public class Scheduler(HostState state) : IScheduler
    {
        public Task<bool> IsScheduledCriteriaAvailableAsync(string jobName) => Task.FromResult(state.ScheduledJobs.ContainsKey(jobName));

        public Task<bool> RegisterOrUpdateAsync(SchedulerConfiguration configuration, string jobName, decimal delayInMinutes = 0, bool runNow = true)
        {
            state.ScheduledJobs[jobName] = configuration;
            return Task.FromResult(true);
        }

        public Task<bool> UnRegisterAsync(string jobName) => Task.FromResult(state.ScheduledJobs.Remove(jobName));
    }

    /// <summary>Stand-in for the PolicyManager plug-in: feature states and the renewable period from the state.</summary>
    public class PolicyManager(HostState state) : IPolicyManager
    {
        public Task<bool> GetFeatureStateAsync(EFeatureName featureName) => Task.FromResult(state.Features.GetValueOrDefault(featureName));
        public Task<bool> CheckControlLogicAsync(ERenewablePeriodFlow flow) => Task.FromResult(state.IsRenewablePeriod);
    }

    /// <summary>Stand-in for the TPM helper plug-in: this machine has no TPM, so nothing is signed or decrypted.</summary>
    public class TpmHelper : ITpmHelper
    {
        public Task<(bool IsTpmRegistrationDone, bool IsTpmRetrySet)> CheckTpmStatusAsync(bool fromRegistrationFlow = true) => Task.FromResult((false, false));
        public Task DisableTpmStatusAsync() => Task.CompletedTask;
        public Task ReRegisterAsync() => Task.CompletedTask;
        public Task<string> GetSignedDataAsync(string data) => Task.FromResult<string>(null!);
        public Task<string> GetDecryptedDataAsync(string data) => Task.FromResult<string>(null!);
    }

    /// <summary>Stand-in for the FileUpload plug-in: keeps what it was asked to upload.</summary>
    public class FileUpload : IFileUpload
    {
        public List<string> Uploads { get; } = new();

        public Task<bool> UploadDebugLogsAsync(List<DebugLogsRequest> logs)
        {
            Uploads.AddRange(logs.Select(l => $"{l.LogType} registration failure: {l.IsRegistrationFailure}"));
            return Task.FromResult(true);
        }

        public Task<bool> UploadTpmFailureDebugLogsAsync()
        {
            Uploads.Add("TpmFailure");
            return Task.FromResult(true);
        }
    }

    /// <summary>Stand-in for the NotificationManager plug-in: keeps the notifications processed and deleted.</summary>
    public class NotificationManager : INotificationManager
    {
        public List<string> Processed { get; } = new();
        public List<string> Deleted { get; } = new();

        public Task<WacNotificationBehavior> GetWacNotificationDetailsAsync(ENotificationName name) =>
            Task.FromResult(new WacNotificationBehavior { NotificationTypeId = name.ToString() });

        public Task ProcessNotificationAsync(ENotificationName name, string data)
        {
            Processed.Add(name.ToString());
            return Task.CompletedTask;
        }

        public Task DeleteNotificationAsync(ENotificationName name, string data)
        {
            Deleted.Add(name.ToString());
            return Task.CompletedTask;
        }

        public Task DeleteNotificationAndTakeOverAsync(string? notificationTypeId)
        {
            Deleted.Add($"{notificationTypeId} (taken over)");
            return Task.CompletedTask;
        }
    }
}
