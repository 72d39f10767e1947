// Stand-in for the host's Torritix.SupportAssist.Client.DomainModel, written from the plug-in's calls:
// the DTOs and enums with the members the plug-in uses.
namespace Torritix.SupportAssist.Client.DomainModel
{
    public enum EServiceType { Registration }

    public enum EProjectType { Consumer, Commercial, MyTorritix }

    public enum EEnvironmentType { Sit, Uat, Prod }

    public enum ESourceType { Manual, Torritix, LegacyDeviceClient }

    public enum EHttpRestVerb { GET, POST, PUT, PATCH, DELETE, Post = POST, Put = PUT }

    public enum EContactType { primary, secondary, PrimaryContact = primary, SecondaryContact = secondary }

    public enum EFeatureName { DeviceRegistrationRetry, AnonymousRegistrationSupported, ConciergePendingUpdate, RetailOOBENotification }

    public enum ERenewablePeriodFlow { AnonymousRegistration }

    public enum EScheduleEventName { RegistrationRetry, UploadVersionRetry, KeyExchangeRaised, KeyExchange, CSHalfYearlyIdentityChangeKeyExchangeRequest }

    public enum EScheulerJobEventName { DeviceAssetService, NotificationTriggerOOBE1hr, NotificationTriggerOOBEweekly }

    public enum ETpmHelperEvents { TpmDeviceRegistrationSuccess }

    public enum ECentralDataStoreEvents { OnDeviceDeactivated }

    public enum EServerSettingUpdated { Default }

    public enum EPreference { ProxyAuthenticationSource }

    public enum ESiteConfigSettings { ParentServiceTag }

    public enum EDebugLogType { StandardLog }

    public enum EAppSetting
    {
        BootstrapRegistrationInProgress, ClientUploadVersionStaus, UploadVersionRetryCount, PrivacySetting, GetAssetRetryCount,
        OOBEFirstNotificationTime, CentralKeyGuid, EcSource, SymmetricKey, OldSymmetricKey, GroupName, IsServerSettingInfoDownloaded,
        IsSARegistered, XPublicKey, HostName, RSANewPairXmlKey, DeRegisterAfterTAGMISMATCH
    }

    public enum PrimaryTriggerCondition { Unscheduled, OnBoot, OnBootConsideringInterval, RepeatTypeSchedule, AbsoluteTime }

    public enum SecondaryTriggerCondition { WAN, RepeatIntervalMinutes, OnStartup }

    public class SchedulerConfiguration
    {
        public PrimaryTriggerCondition PrimaryTriggerCondition { get; set; }
        public List<SecondaryTriggerCondition>? SecondaryTriggerConditions { get; set; }
        public int TimeIntervalInMinutes { get; set; }
    }

    public class AgentPluginInfo
    {
        public string? PluginName { get; set; }
        public Guid PluginGuid { get; set; }
        public string? PluginVersion { get; set; }
        public string? PluginDescription { get; set; }
        public string? PluginApiVersion { get; set; }
        public bool PluginEnabled { get; set; }
    }

    public class RegisterRequest
    {
        public CustomerContact? PrimaryContact { get; set; }
        public CustomerContact? SecondaryContact { get; set; }
        public string? AccessToken { get; set; }
        public bool IsForce { get; set; }
        public bool IsAnonymous { get; set; }
    }

    public class RegisterResponse
    {
        public string? RegistrationId { get; set; }
        public string? ConnectionString { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsAnonymousRegistration { get; set; }
    }

    public class Customer
    {
        public CustomerContact? PrimaryContact { get; set; }
        public CustomerContact? SecondaryContact { get; set; }
        public string? Company { get; set; }
        public string? CountryISO { get; set; }
    }

    public class CustomerContact
    {
        public string? Id { get; set; }
        public EContactType ContactType { get; set; }
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Email { get; set; }
        public string? AltrenateEmail { get; set; }
        public string? PrimaryNumber { get; set; }
        public string? AltrenatePhoneNumber { get; set; }
        public string? PreferedContactMethod { get; set; }
        public string? PreferedContactTimeFrame { get; set; }
        public string? PreferedLanguage { get; set; }
        public bool SubscribeToEmail { get; set; }
        public string? CompanyName { get; set; }
        public Address? ShippingAddress { get; set; }
    }

    public class Address
    {
        public string? AddressLine1 { get; set; }
        public string? AddressLine2 { get; set; }
        public string? AddressLine3 { get; set; }
        public string? City { get; set; }
        public string? StateCode { get; set; }
        public string? Country { get; set; }
        public string? ZipOrPostalCode { get; set; }
        public string? TimeZone { get; set; }
    }

    public class DeviceDetails
    {
        public string? ServiceTag { get; set; }
        public string? SerialNumber { get; set; }
        public string? Type { get; set; }
        public string? DeviceName { get; set; }
        public string? OperatingSystem { get; set; }
        public string? OSVersion { get; set; }
        public string? OSLocale { get; set; }
        public string? Company { get; set; }
        public string? Platform { get; set; }
        public string? ManufacturerCode { get; set; }
        public string? Country { get; set; }
        public string? Version { get; set; }
        public string? SystemId { get; set; }
        public string? SystemType { get; set; }
        public string? Model { get; set; }
    }

    public class InstallDetails
    {
        public string? Version { get; set; }
        public string? Build { get; set; }
        public string? ProjectType { get; set; }
    }

    public class AssetDetails
    {
        public string? CompanyNumber { get; set; }
        public string? LocalChannel { get; set; }
        public string? ProductLOB { get; set; }
        public RetailInfo? RetailInfo { get; set; }
        public DateTime ShippedDate { get; set; }
        public string? ProductLineDescription { get; set; }
    }

    public class AssetResponse
    {
        public string? ServiceTag { get; set; }
        public string? CompanyNumber { get; set; }
        public string? LocalChannel { get; set; }
        public string? ProductLOB { get; set; }
        public RetailInfo? RetailInfo { get; set; }
        public string? ShippedDate { get; set; }
        public string? ProductLineDescription { get; set; }
    }

    public class RetailInfo
    {
        public bool RetailTag { get; set; }
        public bool RetailTagRegistration { get; set; }
    }

    public class TorritixConnectResponse
    {
        public string? Passcode { get; set; }
        public string? SatcStatus { get; set; }
        public string? OpenSR { get; set; }
        public string? Type { get; set; }
    }

    public class TorritixConnectDetails
    {
        public string? Passcode { get; set; }
        public bool SATCStatus { get; set; }
        public bool OpenCaseStatus { get; set; }
        public bool TorritixConnectStatus { get; set; }
        public DateTime TorritixConnectTimeStamp { get; set; }
        public string? Type { get; set; }
    }

    public class RegistrationError
    {
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class DebugLogsRequest
    {
        public EDebugLogType LogType { get; set; }
        public bool IsRegistrationFailure { get; set; }
    }

    public class ClientDto
    {
        public string? RegistrationId { get; set; }
        public string? Type { get; set; }
        public string? SubClientType { get; set; }
        public string? Hostname { get; set; }
        public string? IpAddress { get; set; }
        public string? Version { get; set; }
        public string? Locale { get; set; }
        public string? CompanyName { get; set; }
        public string? CountryCodeISO { get; set; }
        public bool EmailOptIn { get; set; }
        public string? IdmAccessToken { get; set; }
        public string? ProviderType { get; set; }
        public bool IsCommercial { get; set; }
        public bool EnableConnectivity { get; set; }
        public ContactDto? PrimaryContact { get; set; }
        public ContactDto? SecondaryContact { get; set; }
        public ShippingDetailsDto? Shipping { get; set; }
        public DeviceDto? Device { get; set; }
        public string? AccessKey { get; set; }
        public string? SecureData { get; set; }
        public string? ErrorCode { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class IdentityChangeDto : ClientDto
    {
        public string? RegistrationStatus { get; set; }
    }

    public class DeRegisterDto
    {
        public string? Id { get; set; }
        public string? Type { get; set; }
        public string? SubClientType { get; set; }
        public string? RegistrationStatus { get; set; }
        public string? IdmAccessToken { get; set; }
        public string? Version { get; set; }
        public string? Notes { get; set; }
        public bool IsCommercial { get; set; }
        public DeviceDto? Device { get; set; }
    }

    public class SecureDataRegistrationDto
    {
        public string? RegistrationId { get; set; }
        public string? ConnectionString { get; set; }
    }

    public class DeviceDto
    {
        public string? ServiceTag { get; set; }
        public string? SerialNumber { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? HostName { get; set; }
        public string? OperatingSystem { get; set; }
        public string? OsVersion { get; set; }
        public string? Family { get; set; }
        public string? Make { get; set; }
        public string? ManufacturerCode { get; set; }
        public string? Status { get; set; }
        public string? Language { get; set; }
        public string? GroupName { get; set; }
        public string? DeviceSKU { get; set; }
        public DeviceKeyDto? DeviceKey { get; set; }
        public ProvisioningDeviceDto? Provisioning { get; set; }
    }

    public class DeviceKeyDto
    {
        public string? Exponent { get; set; }
        public string? Modulus { get; set; }
    }

    public class ProvisioningDeviceDto
    {
        public string? ConnectionString { get; set; }
    }

    public class ContactDto
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? Country { get; set; }
        public string? TimeZone { get; set; }
        public string? PhoneNumber { get; set; }
        public string? AlternatePhoneNumber { get; set; }
        public string? FaxNumber { get; set; }
        public string? EmailAddress { get; set; }
        public string? AlternateEmailAddress { get; set; }
        public string? PreferredContactMethod { get; set; }
        public string? PreferredLanguage { get; set; }
        public string? PreferredContactTimeFrame { get; set; }
    }

    public class ShippingDetailsDto
    {
        public ShippingContactDto? PrimaryContact { get; set; }
        public ShippingContactDto? SecondaryContact { get; set; }
    }

    public class ShippingContactDto
    {
        public string? FirstName { get; set; }
        public string? LastName { get; set; }
        public string? EmailAddress { get; set; }
        public string? PhoneNumber { get; set; }
        public string? AlternatePhoneNumber { get; set; }
        public string? PreferredContactHours { get; set; }
        public string? TimeZone { get; set; }
        public AddressDto? Address { get; set; }
    }

    public class AddressDto
    {
        public string? AddressLine1 { get; set; }
        public string? AddressLine2 { get; set; }
        public string? AddressLine3 { get; set; }
        public string? City { get; set; }
        public string? State { get; set; }
        public string? Country { get; set; }
        public string? Zip { get; set; }
    }
}
