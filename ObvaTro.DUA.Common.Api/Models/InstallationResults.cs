/*
 * Installation report whose Addresses starts as an empty array, not null, on a new instance.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class InstallationResults
    {
        public string[] Addresses { get; set; } = new string[0];
        public string AgentVersion { get; set; }
        public string Hostname { get; set; }
        public string InstallationStatus { get; set; }
    }
}
