/*
 * Request for switch apps options, carrying the fields of HasSwitchJobRequest.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class GetSwitchAppsOptionsRequest : HasSwitchJobRequest
    {
        public GetSwitchAppsOptionsRequest() { }
    }
}
