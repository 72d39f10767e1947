/*
 * Maps a connect response onto a new details object stamped with local time; a null response
 * returns a new object with no fields set.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class TorritixConnectResponseExtensions
    {
        public static TorritixConnectDetails ToTorritixConnectDetails(this TorritixConnectResponse torritixConnectResponse)
        {
            TorritixConnectDetails torritixConnectDetails = new TorritixConnectDetails();
            if (torritixConnectResponse != null)
            {
                torritixConnectDetails.Passcode = torritixConnectResponse.Passcode;
                // A null or empty SatcStatus sets SATCStatus to true, and any non-empty value
                // leaves the flag untouched.
                if (string.IsNullOrEmpty(torritixConnectResponse.SatcStatus))
                {
                    torritixConnectDetails.SATCStatus = true;
                }

                // Likewise, OpenCaseStatus is set true only when OpenSR is null or empty.
                if (string.IsNullOrEmpty(torritixConnectResponse.OpenSR))
                {
                    torritixConnectDetails.OpenCaseStatus = true;
                }
                torritixConnectDetails.Type = torritixConnectResponse.Type;
                torritixConnectDetails.TorritixConnectTimeStamp = DateTime.Now;
            }
            return torritixConnectDetails;
        }
    }
}
