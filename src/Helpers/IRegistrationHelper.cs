using System.Collections.Generic;
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Helpers
{
    /// <summary>
    /// Registration helper interface
    /// </summary>
    public interface IRegistrationHelper
    {
        #region Methods

        /// <summary>
        /// To get jwt access token
        /// </summary>
        /// <returns>The jwt access token</returns>
        string GetAccessToken();

        /// <summary>
        /// Gets the TorritixConnect Passcode for associating anonymous device with ProSupport site
        /// </summary>
        /// <param name="torritixConnectUrl">TorritixConnect Url</param>
        /// <param name="authToken">Athentication Token</param>
        /// <returns>TorritixConnect Passcode Rsponse object. Null if making the api call is unsuccessful</returns>
        TorritixConnectResponse GetTorritixConnectPasscode(string torritixConnectUrl, string authToken);

        /// <summary>
        /// To register the agent anonymously
        /// </summary>
        /// <returns>Client dto passed with the registration result</returns>
        ClientDto RegisterAnonymous();

        /// <summary>
        /// To register the agent
        /// </summary>
        /// <returns>Client dto passed with the registration result</returns>
        ClientDto Register(RegisterRequest registerRequest);

        /// <summary>
        /// To deregister the device
        /// </summary>
        /// <param name="accessToken">Jwt access token</param>
        /// <param name="isTriggeredFromUI">Indicates whether is triggered from UI</param>
        /// <returns>DeRegister response</returns>
        ///<exception cref="DcfException"></exception>
        DeRegisterDto DeRegister(string accessToken, bool isTriggeredFromUI);

        /// <summary>
        /// Gets asset and device details
        /// </summary>
        /// <param name="deviceDetails">Asset device</param>
        /// <returns>Asset and device response</returns>
        List<AssetResponse> GetAssetDeviceDetails(DeviceDetails deviceDetails);

        /// <summary>
        /// To get the contact details
        /// </summary>
        ClientDto GetContactDetails(string accessToken);

        /// <summary>
        /// To update contact details
        /// </summary>
        /// <param name="contacts">Contact Details</param>
        /// <param name="deviceDetails">Device details</param>
        /// <param name="accessToken">Jwt access token</param>       
        /// <param name="isAnonymousToActualUpdate">Indicates whether update is from anonymous device 
        /// to actual registered site with different shipping number</param>
        /// <param name="isForce">Indicates whether the request is from user</param>///
        /// <param name="errorCode">out params to get the error code from DBR server if any error occurred</param>
        ClientDto UpdateContacts(Customer contacts, RegisterResponse registrationDetails, DeviceDetails deviceDetails,
            string accessToken, bool isAnonymousToActualUpdate, bool isForce, out string errorCode);

        /// <summary>
        /// To update the agent version
        /// </summary>
        /// <param name="errorCode">Error code if any error occurred while updating the version in device cloud</param>
        ClientDto UpdateVersion(out string errorCode);

        /// <summary>
        /// Subscribe to agent registration event
        /// </summary>
        void SubscribeToAgentRegistrationEvents();

        /// <summary>
        /// Unsubscribe to agent registration event
        /// </summary>
        void UnsubscribeToAgentRegistrationEvents();

        #endregion
    }
}
