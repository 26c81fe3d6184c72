/*
 * Two PowerShell execution types, which GetSerializerOptions writes as names, not numbers.
 */
namespace ObvaTro.DUA.Common.Api.Models
{
    public enum PowershellExecutionType
    {
        LocalSystem,
        LoggedInUser
    }
}
