/*
 * Groups the four registration task helpers behind one interface, so callers reach new
 * registration, update, identity change and deregistration through a single object.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    public interface IJwtTaskManager
    {

        public INewRegistrationHelper NewRegistrationTask { get; }

        public IRegistrationUpdateHelper RegistrationUpdateTask { get; }

        /// <summary>
        /// Gives the helper whose key exchange runs asynchronously, unlike the other three helpers'
        /// calls.
        /// </summary>
        public IIdentityChangeHelper IdentityChangeTask { get; }

        public IDeRegistrationHelper DeregistrationTask { get; }
    }
}
