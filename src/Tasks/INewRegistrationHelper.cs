using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    /// <summary>
    /// Callers can check IsBusy before NewRegistration; nothing in this interface enforces that
    /// order.
    /// </summary>
    public interface INewRegistrationHelper
    {
        /// <summary>
        /// Status of the registration helper thread
        /// </summary>
        /// <returns>result</returns>
        bool IsBusy();

        /// <summary>
        /// To register the agent
        /// </summary>
        /// <returns>Client dto passed with the registration result</returns>
        ClientDto NewRegistration();
    }
}
