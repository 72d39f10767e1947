/*
 * Groups four injected registration helpers behind one object: new registration, registration
 * update, identity change and deregistration. Each is exposed as a read-only property set once in
 * the constructor, and the class runs no logic of its own.
 */
namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    public class JwtTaskManager : IJwtTaskManager
    {
        public INewRegistrationHelper NewRegistrationTask { get; }

        public IRegistrationUpdateHelper RegistrationUpdateTask { get; }

        public IIdentityChangeHelper IdentityChangeTask { get; }

        public IDeRegistrationHelper DeregistrationTask { get; }

        public JwtTaskManager(INewRegistrationHelper newRegistrationHelper, IRegistrationUpdateHelper registrationUpdateHelper,
                              IIdentityChangeHelper identityChangeHelper, IDeRegistrationHelper deregistrationHelper)
        {
            // The helpers are stored as given; no argument is checked for null.
            NewRegistrationTask = newRegistrationHelper;
            RegistrationUpdateTask = registrationUpdateHelper;
            IdentityChangeTask = identityChangeHelper;
            DeregistrationTask = deregistrationHelper;
        }
    }
}
