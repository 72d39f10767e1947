using Torritix.SupportAssist.Client.Plugin.Registration.Helpers;
using Torritix.SupportAssist.Client.Utilities.StateLogger;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// Class contains Registration Logger Utility functionalities
    /// </summary>
    public interface IRegistrationLoggerUtility
    {
        /// <summary>
        /// Method to log Registry Info
        /// </summary>
        /// <param name="registrationStatus">Tells about Registration Status--Registered, Not Registered, PartiallyRegistered, Unknown</param>
        public void LogRegistryInfo(RegistrationStatus registrationStatus);
    }
}
