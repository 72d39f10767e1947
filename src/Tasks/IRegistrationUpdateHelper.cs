using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    /// <summary>
    /// Takes no contacts, device details or token, unlike IRegistrationHelper.UpdateContacts;
    /// failure detail returns through errorCode.
    /// </summary>
    public interface IRegistrationUpdateHelper
    {
        /// <summary>
        /// Performs device update contacts call
        /// </summary>
        /// <param name="errorCode">out params to get the error code from DBR server if any error occurred</param>
        /// <returns>Results of update contacts</returns>
        ClientDto RegistrationUpdate(out string errorCode);
    }
}
