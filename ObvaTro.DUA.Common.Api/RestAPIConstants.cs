/*
 * Shared names for the API, covering its name and version, the headers carrying organization and
 * token ids, route names, and message templates.
 */
namespace ObvaTro.DUA.Common.Api
{
    public static class RestAPIConstants
    {
        public const string API_NAME = "OdmDuaApi";
        public const string API_VERSION_V2 = "v2.0";
        public const string DUA_ORG_ID_HEADER = "dua-orgId";
        public const string DUA_TOKEN_ID_HEADER = "dua-tokenId";
        public const string GET_SWITCH_APPS_OPTIONS_ROUTE = "GetSwitchAppsOptions";
        public const string GET_VERSION = "GetVersion";
        /// <summary>
        /// Composite format template with two slots: {0} takes the organization id and {1} the full
        /// untruncated message.
        /// </summary>
        public const string MESSAGE_TRUNCATED = "SwitchAppsResults message for organization [{0}] is too long " +
            "and will be truncated. Original message: [{1}]";
        public const string SET_INSTALLATION_RESULTS_ROUTE = "SetInstallationResults";
        public const string SET_SWITCH_APPS_RESULTS_ROUTE = "SetSwitchAppsResults";
        /// <summary>
        /// Composite format template: {0} is the organization and {1} the user.
        /// </summary>
        public const string SWITCH_APPS_REQUEST_NOT_FOUND_MESSAGE =
            "Unable to find switch apps request for organization [{0}] and user [{1}]";
        public const string TOKEN_NOT_FOUND_MESSAGE = "No token exists for the current organization";
        public const string HAS_SWITCH_JOB_ROUTE = "HasSwitchJob";
    }
}
