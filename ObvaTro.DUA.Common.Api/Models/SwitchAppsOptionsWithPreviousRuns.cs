/*
 * Switch apps options plus an optional last modified time and the earlier runs per host.
 */
using System;

namespace ObvaTro.DUA.Common.Api.Models
{
    public class SwitchAppsOptionsWithPreviousRuns : SwitchAppsOptions
    {
        public DateTimeOffset? LastModified { get; set; }

        public PreviousRun[] PreviousRuns { get; set; }
    }
}
