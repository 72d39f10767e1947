/*
 * Formats a culture's LCID as a 0x-prefixed hex string zero-padded to four digits; a null culture
 * yields an empty string.
 */
using System.Globalization;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class CultureInfoExtensions
    {
        public static string ToLcid(this CultureInfo cultureInfo)
        {
            if (cultureInfo == null)
                return string.Empty;

            string lcid = "0000";
            string hexLcid = Convert.ToString(cultureInfo.LCID, 16);
            // Keeps only as many zeros as the hex is short: LCID 1033 gives "409", so one zero
            // remains and the result is 0x0409.
            lcid = lcid.Remove(Math.Max(0, lcid.Length - hexLcid.Length));
            return "0x" + lcid + hexLcid;
        }
    }
}
