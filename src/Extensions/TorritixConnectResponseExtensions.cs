using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class TorritixConnectResponseExtensions
    {
        public static TorritixConnectDetails ToTorritixConnectDetails(this TorritixConnectResponse dcResponse)
        {
            TorritixConnectDetails dcDetails = new TorritixConnectDetails();
            if (dcResponse != null)
            {
                dcDetails.Passcode = dcResponse.Passcode;
                if (string.IsNullOrEmpty(dcResponse.SatcStatus))
                {
                    dcDetails.SATCStatus = true;
                }

                if (string.IsNullOrEmpty(dcResponse.OpenSR))
                {
                    dcDetails.OpenCaseStatus = true;
                }
                dcDetails.Type = dcResponse.Type;
                dcDetails.TorritixConnectTimeStamp = DateTime.Now;
            }
            return dcDetails;
        }
    }
}
