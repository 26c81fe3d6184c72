using ObvaTro.DUA.Common.Api;
using ObvaTro.DUA.Common.Api.Models;

namespace OutlookAgent
{
    /// <summary>
    /// One user's switch options with the previous runs, as the wizard binds them (the profile
    /// list shows SourceEmail).
    /// </summary>
    public class SwitchAppsOptionsWithPreviousRunsProxy : SwitchAppsOptionsWithPreviousRuns
    {
        /// <summary>
        /// Copies every value of the backend's options.
        /// </summary>
        public static SwitchAppsOptionsWithPreviousRunsProxy Convert(SwitchAppsOptionsWithPreviousRuns options)
        {
            return options.ToJson().FromJson<SwitchAppsOptionsWithPreviousRunsProxy>();
        }
    }
}
