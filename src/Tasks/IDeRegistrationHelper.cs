using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    /// <summary>
    /// Unlike IRegistrationHelper.DeRegister, this takes no UI-trigger flag; only the access token
    /// is supplied.
    /// </summary>
    public interface IDeRegistrationHelper
    {
        /// <summary>
        /// Performs device deregistration
        /// </summary>
        /// <param name="accessToken">Access token</param>
        /// <returns>Response to device deregistration</returns>
        DeRegisterDto DeRegister(string accessToken);
    }
}
