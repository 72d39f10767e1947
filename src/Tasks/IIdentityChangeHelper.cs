using Torritix.SupportAssist.Client.DomainModel;
using System.Threading.Tasks;

namespace Torritix.SupportAssist.Client.Plugin.Registration.Tasks
{
    /// <summary>
    /// Asynchronous, unlike the other registration tasks; callers await the resulting ClientDto.
    /// </summary>
    public interface IIdentityChangeHelper
    {
        /// <summary>
        /// To perform the half-yearly key exchange
        /// </summary>
        Task<ClientDto> HalfYearlyKeyExchangeAsync();
    }
}
