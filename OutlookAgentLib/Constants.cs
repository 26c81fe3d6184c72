using System;
using System.ComponentModel;
using System.Linq;

namespace OutlookAgentLib
{
    // Standard Error Codes for Windows

    // ERROR_SUCCESS                    0
    // ERROR_FILE_NOT_FOUND             2
    // ERROR_PATH_NOT_FOUND             3
    // ERROR_ACCESS_DENIED              5
    // ERROR_SHARING_VIOLATION          32

    /// <summary>
    /// Constants to support Desktop Update Agent operation
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// Registry subkeys, presumably relative to HKEY_CURRENT_USER. The 14.0, 15.0 and 16.0 keys
        /// correspond to the OutlookVersion flags.
        /// </summary>
        public const string Outlook2010 = @"Software\Microsoft\Office\14.0\Outlook";
        public const string Outlook2013 = @"Software\Microsoft\Office\15.0\Outlook";
        public const string Outlook2016 = @"Software\Microsoft\Office\16.0\Outlook";
        /// <summary>
        /// This key is shared with older mail subsystems, unlike the 2013 and 2016 keys that sit
        /// under the Office version key.
        /// </summary>
        public const string Outlook2010Profiles = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
        public const string Outlook2013Profiles = @"Software\Microsoft\Office\15.0\Outlook\Profiles";
        public const string Outlook2016Profiles = @"Software\Microsoft\Office\16.0\Outlook\Profiles";
        public const string Outlook2010DeletedProfiles = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Deleted Profiles";
        public const string Outlook2013DeletedProfiles = @"Software\Microsoft\Office\15.0\Outlook\Deleted Profiles";
        public const string Outlook2016DeletedProfiles = @"Software\Microsoft\Office\16.0\Outlook\Deleted Profiles";
        public const string OutlookCurrentVersion = @"Outlook.Application\CurVer";
        /// <summary>
        /// ServicesKey and ProfileAccountSection differ only in letter case, so any lookup by these
        /// names must ignore case to treat them as the same key.
        /// </summary>
        public const string ServicesKey = @"9375CFF0413111d3B88A00104B2A6676";
        public const string ProfileRootSection = @"0a0d020000000000c000000000000046";       
        public const string ProfileAccountSection = @"9375cff0413111d3B88a00104b2a6676";       
        public const string AgentMessageSubject = @"E7169F0E-3F32-4A29-8111-BB5C7291B17E";
        public const string LicenseServiceName = @"DUALicenseManagementService";
        public const string ClickToRunConfiguration = @"SOFTWARE\Microsoft\Office\ClickToRun\Configuration";
    }

    /// <summary>
    /// Define Exit codes as named constant values instead of using constants inlined at those places
    /// </summary>
    /// <remarks>
    ///
    /// *** IMPORTANT!! ***
    /// These numbers are DEFINED VALUES!
    /// They come from exit codes from the DUA Agent application, which the DUA Service uses to determine
    /// if specific processing is required!
    /// These values must remain unchanged!!
    /// *** IMPORTANT!! ***
    /// </remarks>
    public enum ExitCodes
    {
        /// <summary>
        /// This is a value DEFINED and USED by DUA Agent to determine specific behavior if it occurs!
        /// </summary>
        Success = 0,

        /// <summary>
        /// This is a value DEFINED and USED by DUA Agent to determine specific behavior if it occurs!
        /// </summary>
        Fail = 1,

        /// <summary>
        /// This is a value DEFINED and USED by DUA Agent to determine specific behavior if it occurs!
        /// </summary>
        LogOnError = 4,

        /// <summary>
        /// This is a value DEFINED and USED by DUA Agent to determine specific behavior if it occurs!
        /// </summary>
        PostOutlookLaunchProcessingRequired = 10,

        /// <summary>
        /// This is a value DEFINED and USED by DUA Agent to determine specific behavior if it occurs!
        /// </summary>
        Unspecified = 20
    }

    /// <summary>
    /// Some values line up with ExitCodes (4, 10, 20), so they can be passed on as exit codes.
    /// Success is 1 here, unlike ExitCodes, where Success is 0.
    /// </summary>
    public enum ProfileResults
    {
        /// <summary>
        /// Included in ProfileResults for debugging purposes. Ignore the value.
        /// </summary>
        Fail = 0,

        /// <summary>
        /// Included in ProfileResults for debugging purposes. Ignore the value.
        /// </summary>
        Success = 1,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that there was a logon error
        /// </summary>
        LogOnError = 4,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that the program args are invalid
        /// </summary>
        InvalidProgramArgs = 5,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that special processing is required
        /// </summary>
        PostOutlookLaunchProcessingRequired = 10,

        /// <summary>
        /// Included in ProfileResults for debugging purposes. Ignore the value.
        /// </summary>
        Unknown = 20,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that no profiles were found to process
        /// </summary>
        NoProfilesFound = 22,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that Outlook is not installed on the client
        /// </summary>
        NotInstalled = 23,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that the teams process could not be terminated for migration
        /// </summary>
        TeamsStopFailed = 24,

        /// <summary>
        /// Returned as a ProfileResults value to indicate that the teams process could not be re-started after migration
        /// </summary>
        TeamsStartFailed = 25
    }

    /// <summary>
    /// Unknown is 0 and is therefore the default before a choice is made.
    /// </summary>
    public enum OneDriveLocalFolderLocation
    {
        Unknown = 0,
        PreserveExisting = 1
    }

    public enum OperationOutcome
    {
        Success = 0,
        Failure = 1
    }

    /// <summary>
    /// Stored as a byte, so values must stay within 0 to 255. The numbers 5 and 6 are not used.
    /// </summary>
    public enum OutlookState : byte
    {
        /// <summary>
        /// The Description text is the user-facing label, and NotStarted shows as empty.
        /// </summary>
        [Description("")]
        NotStarted = 0,

        [Description("Waiting")]
        Warning = 1,

        [Description("Completed")]
        Success = 2,

        [Description("Failed")]
        Error = 3,

        [Description("Disabled")]
        NotConfigured = 4,

        [Description("Skipped")]
        Skipped = 7,

        [Description("Not Installed")]
        NotInstalled = 8,

        [Description("In progress")]
        InProgress = 9
    }

    /// <summary>
    /// Flags can be combined when more than one Outlook version is installed, for example O2010 |
    /// O2016 is 5.
    /// </summary>
    [Flags]
    public enum OutlookVersion
    {
        Unknown = 0,
        O2010 = 1 << 0,
        O2013 = 1 << 1,
        O2016 = 1 << 2
    }

    /// <summary>
    /// Pre is 0, so testing HasFlag(Pre) is always true. Compare values with == instead.
    /// </summary>
    [Flags]
    public enum PowerShellPreOrPost
    {
        Pre = 0,
        Post = 1,
        Admin = 2
    }

    /// <summary>
    /// Package family names take the form Name_PublisherId, combining these values with
    /// PackagePublisherId.
    /// </summary>
    public static class PackageNameId
    {
        // Value from reviewing WindowApps folder
        public const string NewTeams = "MSTeams";
        public const string NewOutlook = "Microsoft.OutlookForWindows";
    }

    public static class PackagePublisherId
    {
        // Value from reviewing WindowApps folder
        public const string Microsoft = "8wekyb3d8bbwe";
    }
}
