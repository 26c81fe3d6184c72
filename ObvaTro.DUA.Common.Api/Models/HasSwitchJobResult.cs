/*
 * Reply saying whether a job exists, with retry and polling TimeSpans and a stop-polling flag.
 */
using System;

namespace ObvaTro.DUA.Common.Api.Models
{
    public class HasSwitchJobResult
    {
        public bool JobExists { get; set; }
        public TimeSpan RetryIn { get; set; }
        public TimeSpan PollingInterval { get; set; }
        public bool HardStopPolling { get; set; }
    }
}
