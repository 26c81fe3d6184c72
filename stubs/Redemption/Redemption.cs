// Stand-in for the Redemption COM library (Outlook MAPI): an RDOSession that logs on to a profile
// kept in the registry by ProfileStore (see there for the layout), lists profiles and the logged-on
// profile's accounts, renames accounts and adds PST stores to the profile. Collections are 1-based,
// as in COM. Failures are COMExceptions with MAPI HRESULTs.
// Not rebuilt: connecting to a mailbox server. LogonHostedExchangeMailbox always fails with
// MAPI_E_LOGON_FAILED, and ExchangeConnectionMode is always olNoExchange.
using System.Collections.Generic;
using Microsoft.Win32;

namespace Redemption
{
    public enum rdoExchangeConnectionMode { olNoExchange }

    public enum rdoStoreType { olStoreDefault }

    /// <summary>Only declared by the callers; nothing is called on it.</summary>
    public class RDOFolder { }

    public class RDOSession
    {
        private string profile; // stored name of the logged-on profile, null when logged off

        public bool SkipAutodiscoverLookupInAD { get; set; }

        public bool MAPITimeoutShort { get; set; }

        public bool LoggedOn => profile != null;

        public string ProfileName => profile ?? "";

        public rdoExchangeConnectionMode ExchangeConnectionMode => rdoExchangeConnectionMode.olNoExchange;

        public RDOProfiles Profiles => new RDOProfiles(ProfileStore.ProfileNames());

        public RDOAccounts Accounts => new RDOAccounts(LoggedOnProfile());

        public RDOStores Stores => new RDOStores(LoggedOnProfile());

        /// <summary>Logs on to a stored profile; the other arguments are not used.</summary>
        public void Logon(object profileName, object password, object showDialog, object newSession, object parentWindowHandle, object noMailbox)
        {
            string stored = ProfileStore.FindProfile(profileName as string ?? "");
            if (stored == null)
                throw ProfileStore.Fail(ProfileStore.MAPI_E_LOGON_FAILED, $"MAPI_E_LOGON_FAILED: profile '{profileName}' not found");
            profile = stored;
        }

        public void LogonHostedExchangeMailbox(string smtpAddress, string userName, string password)
        {
            throw ProfileStore.Fail(ProfileStore.MAPI_E_LOGON_FAILED,
                $"MAPI_E_LOGON_FAILED: cannot log on to the mailbox of '{smtpAddress}': this stand-in does not connect to mailbox servers");
        }

        public void Logoff() => profile = null;

        private string LoggedOnProfile() =>
            profile ?? throw ProfileStore.Fail(ProfileStore.MAPI_E_NOT_INITIALIZED, "MAPI_E_NOT_INITIALIZED: the session is not logged on");
    }

    /// <summary>The names of the stored profiles when the collection was taken.</summary>
    public class RDOProfiles
    {
        private readonly string[] names;
        internal RDOProfiles(string[] names) { this.names = names; }

        public int Count => names.Length;

        public string Item(int index) =>
            index >= 1 && index <= names.Length ? names[index - 1]
                : throw ProfileStore.Fail(ProfileStore.DISP_E_BADINDEX, $"No profile at index {index}");
    }

    /// <summary>The account entries of the logged-on profile.</summary>
    public class RDOAccounts
    {
        private readonly string profile;
        private readonly List<string> keys = new List<string>();

        internal RDOAccounts(string profile)
        {
            this.profile = profile;
            using (var accounts = Registry.CurrentUser.OpenSubKey(ProfileStore.ProfilePath(profile) + "\\" + ProfileStore.AccountsKey))
                foreach (var name in accounts?.GetSubKeyNames() ?? new string[0])
                    using (var account = accounts.OpenSubKey(name))
                        if (account?.GetValue("Account Name") is string)
                            keys.Add(name);
        }

        public int Count => keys.Count;

        public RDOAccount Item(int index) =>
            index >= 1 && index <= keys.Count ? new RDOAccount(ProfileStore.ProfilePath(profile) + "\\" + ProfileStore.AccountsKey + "\\" + keys[index - 1])
                : throw ProfileStore.Fail(ProfileStore.DISP_E_BADINDEX, $"No account at index {index}");
    }

    public class RDOAccount
    {
        private readonly string path;

        internal RDOAccount(string path)
        {
            this.path = path;
            using (var key = Registry.CurrentUser.OpenSubKey(path))
                Name = key?.GetValue("Account Name") as string ?? "";
        }

        /// <summary>Changed in memory; Save writes it to the profile.</summary>
        public string Name { get; set; }

        public void Save()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                if (key == null)
                    throw ProfileStore.Fail(ProfileStore.MAPI_E_NOT_FOUND, $"MAPI_E_NOT_FOUND: account entry {path} no longer exists");
                key.SetValue("Account Name", Name ?? "");
            }
        }
    }

    public class RDOStores
    {
        private readonly string profile;
        internal RDOStores(string profile) { this.profile = profile; }

        /// <summary>
        /// Adds a Personal Folders service whose store section holds the file path (001f6700) and the
        /// display name. The file itself is not opened or created; the store type is not kept.
        /// </summary>
        public void AddPSTStore(string path, rdoStoreType format, string displayName)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw ProfileStore.Fail(ProfileStore.E_INVALIDARG, "E_INVALIDARG: empty PST path");
            var (_, store) = ProfileStore.AddService(profile, "MSUPST MS", displayName, "Personal Folders");
            ProfileStore.Set(profile, store, ProfileStore.PR_PST_PATH, path);
            ProfileStore.Set(profile, store, ProfileStore.PR_DISPLAY_NAME, displayName);
        }
    }
}
