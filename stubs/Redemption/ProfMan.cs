// Stand-in for the ProfMan COM library (MAPI profile management over Outlook's MAPI). It keeps
// profiles in the registry through ProfileStore (see there for the layout). Collections are
// 1-based, as in COM. Only the message service "MSEMS" (Microsoft Exchange) can be added: it gets
// a store, a transport and a directory provider, an Exchange mailbox section (marked by 001e6750,
// pointed to by PR_EMSMDB_SECTION_UID in the global sections) and an account entry named after the
// service's display name. Any other service name fails with MAPI_E_NOT_FOUND.
using System;
using Microsoft.Win32;
using Redemption;

namespace ProfMan
{
    public interface IProfiles
    {
        int Count { get; }
        Profile this[int index] { get; }
        Profile Add(string profileName, bool showDialog, bool noUI, int parentWindow);
    }

    public class Profiles : IProfiles
    {
        public int Count => ProfileStore.ProfileNames().Length;

        public Profile this[int index]
        {
            get
            {
                var names = ProfileStore.ProfileNames();
                if (index < 1 || index > names.Length)
                    throw ProfileStore.Fail(ProfileStore.DISP_E_BADINDEX, $"No profile at index {index}");
                return new Profile(names[index - 1]);
            }
        }

        /// <summary>Creates an empty profile with its global section. The dialog arguments are not used.</summary>
        public Profile Add(string profileName, bool showDialog, bool noUI, int parentWindow)
        {
            if (string.IsNullOrWhiteSpace(profileName) || profileName.Contains("\\"))
                throw ProfileStore.Fail(ProfileStore.E_INVALIDARG, $"Invalid profile name '{profileName}'");
            if (ProfileStore.FindProfile(profileName) != null)
                throw ProfileStore.Fail(ProfileStore.MAPI_E_COLLISION, $"Profile '{profileName}' already exists");
            Registry.CurrentUser.CreateSubKey(ProfileStore.ProfilePath(profileName) + "\\" + ProfileStore.GlobalSection).Close();
            return new Profile(ProfileStore.FindProfile(profileName));
        }
    }

    public class Profile
    {
        internal Profile(string name) { Name = name; }

        public string Name { get; }

        public Services Services => new Services(Name);

        public ProfSect GlobalProfSect => new ProfSect(Name, ProfileStore.GlobalSection);

        /// <summary>Copies every section and account of this profile to a new profile.</summary>
        public Profile Copy(string newProfileName)
        {
            if (string.IsNullOrWhiteSpace(newProfileName) || newProfileName.Contains("\\"))
                throw ProfileStore.Fail(ProfileStore.E_INVALIDARG, $"Invalid profile name '{newProfileName}'");
            if (ProfileStore.FindProfile(newProfileName) != null)
                throw ProfileStore.Fail(ProfileStore.MAPI_E_COLLISION, $"Profile '{newProfileName}' already exists");
            using (var source = Registry.CurrentUser.OpenSubKey(ProfileStore.ProfilePath(Name)))
            {
                if (source == null)
                    throw ProfileStore.Fail(ProfileStore.MAPI_E_NOT_FOUND, $"Profile '{Name}' no longer exists");
                using (var target = Registry.CurrentUser.CreateSubKey(ProfileStore.ProfilePath(newProfileName)))
                    ProfileStore.CopyTree(source, target);
            }
            return new Profile(ProfileStore.FindProfile(newProfileName));
        }
    }

    public class Services
    {
        private readonly string profile;
        internal Services(string profile) { this.profile = profile; }

        public Service Add(string serviceName, string displayName, bool showDialog, int parentWindow)
        {
            if (serviceName != "MSEMS")
                throw ProfileStore.Fail(ProfileStore.MAPI_E_NOT_FOUND, $"Message service '{serviceName}' is not known to this stand-in");
            var (service, _) = ProfileStore.AddService(profile, serviceName, displayName,
                "Microsoft Exchange Message Store", "Microsoft Exchange Transport", "Microsoft Exchange Directory Service");

            // The Exchange mailbox section: one of the service's sections, found through the global sections.
            string mailbox = ProfileStore.NewUid();
            ProfileStore.Set(profile, mailbox, ProfileStore.PR_SERVICE_UID, service);
            ProfileStore.Set(profile, mailbox, ProfileStore.PR_EXCHANGE_MAILBOX_MARK, displayName);
            ProfileStore.Set(profile, ProfileStore.GlobalSection, ProfileStore.PR_EMSMDB_SECTION_UID, mailbox);
            ProfileStore.Set(profile, ProfileStore.OutlookGlobalSection, ProfileStore.PR_EMSMDB_SECTION_UID, mailbox);

            ProfileStore.AddAccount(profile, serviceName, displayName);
            return new Service(profile, service);
        }
    }

    public class Service
    {
        private readonly string profile, uid;
        internal Service(string profile, string uid) { this.profile = profile; this.uid = uid; }

        public Providers Providers => new Providers(profile, uid);

        public ProfSect ProfSect => new ProfSect(profile, uid);
    }

    public class Providers
    {
        private readonly string profile;
        private readonly System.Collections.Generic.List<string> sections;
        internal Providers(string profile, string service)
        {
            this.profile = profile;
            sections = ProfileStore.SectionsOfService(profile, service);
        }

        public int Count => sections.Count;

        public Provider this[int index]
        {
            get
            {
                if (index < 1 || index > sections.Count)
                    throw ProfileStore.Fail(ProfileStore.DISP_E_BADINDEX, $"No provider at index {index}");
                return new Provider(profile, sections[index - 1]);
            }
        }
    }

    public class Provider
    {
        private readonly string profile;
        internal Provider(string profile, string uid) { this.profile = profile; UID = uid; }

        /// <summary>The provider's section UID as lowercase hex, as ProfSect shows binary values.</summary>
        public string UID { get; }

        public ProfSect ProfSect => new ProfSect(profile, UID);
    }

    /// <summary>One profile section; properties are read and written by tag.</summary>
    public class ProfSect
    {
        private readonly string profile, uid;
        internal ProfSect(string profile, string uid) { this.profile = profile; this.uid = uid; }

        public string this[int tag]
        {
            get => ProfileStore.Get(profile, uid, tag);
            set => ProfileStore.Set(profile, uid, tag, value);
        }
    }
}
