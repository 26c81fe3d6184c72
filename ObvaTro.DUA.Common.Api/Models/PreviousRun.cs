/*
 * Record of an earlier run on a host, with one status string per app or PowerShell step and the
 * UTC run date as text.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public class PreviousRun
    {
        public string Hostname { get; set; }
        public string OfficeStatus { get; set; }
        public string OneDriveStatus { get; set; }
        public string OutlookStatus { get; set; }
        public string PowershellAfterStatus { get; set; }
        public string PowershellBeforeStatus { get; set; }
        public string RunDateUtc { get; set; }
        public string TeamsStatus { get; set; }
    }
}
