/*
 * Maps asset response records one for one into asset detail models. Scalar fields are copied,
 * nested retail info is rebuilt when present, and the shipped date is parsed with the invariant
 * culture.
 */
using Torritix.SupportAssist.Client.DomainModel;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Extensions
{
    public static class AssetResponseExtensions
    {
        public static List<AssetDetails> ToAssetDetails(this List<AssetResponse> response)
        {
            var assetDetails = new List<AssetDetails>();
            // An empty input gives an empty list, never null.
            if (response.Count != 0)
            {
                response.ForEach(x =>
                {
                    // RetailInfo is rebuilt as a new object rather than shared with the response.
                    // Convert.ToDateTime with the invariant culture keeps parsing independent of
                    // the machine's regional settings. A date it cannot convert throws and aborts
                    // the whole list.
                    AssetDetails model = new AssetDetails()
                    {
                        CompanyNumber = x.CompanyNumber,
                        LocalChannel = x.LocalChannel,
                        ProductLOB = x.ProductLOB,
                        RetailInfo = x.RetailInfo == null ? null : new RetailInfo
                        {
                            RetailTag = x.RetailInfo.RetailTag,
                            RetailTagRegistration = x.RetailInfo.RetailTagRegistration,
                        },
                        ShippedDate = Convert.ToDateTime(x.ShippedDate, System.Globalization.CultureInfo.InvariantCulture),
                        ProductLineDescription = x.ProductLineDescription
                    };
                    assetDetails.Add(model);
                });
            }
            return assetDetails;
        }
    }
}
