/*
 * Request naming user emails, host and agent version. UserEmails is marked Required for data
 * annotation validation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace ObvaTro.DUA.Common.Api.Models
{
    public class HasSwitchJobRequest
    {
        [Required]
        public List<string> UserEmails { get; set; }

        public string Hostname { get; set; }

        public string AgentVersion { get; set; }
    }
}
