/*
 * Maps device details to a device DTO and returns null for null input. Several fields are renamed:
 * DeviceName becomes Name, Company becomes Family and Platform becomes Make.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class DeviceDetailsExtensions
    {
        public static DeviceDto? ToDeviceDto(this DeviceDetails deviceDetails)
        {
            if (deviceDetails == null)
                return null;

            return new DeviceDto()
            {
                SerialNumber = deviceDetails.SerialNumber,
                ServiceTag = deviceDetails.ServiceTag,
                Type = deviceDetails.Type,
                Name = deviceDetails.DeviceName,
                OperatingSystem = deviceDetails.OperatingSystem,
                Family = deviceDetails.Company,
                Make = deviceDetails.Platform,
            };
        }
    }
}
