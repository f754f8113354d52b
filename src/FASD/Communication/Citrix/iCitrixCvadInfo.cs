/*
 * Contract for Citrix identifiers: a read-only customer id and a settable site id.
 */
namespace LORDALIX.FASD.Communication.Citrix
{
    public interface iCitrixCvadInfo
    {
        string CustomerId { get; }

        string SiteId { get; set; }

    }
}
