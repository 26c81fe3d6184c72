using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace OutlookAgentLib
{
    /// <summary>
    /// Reads and edits the current user's Outlook profile keys, probing the 16.0, 15.0 and Windows
    /// Messaging Subsystem locations in that order, so the newest profile store that exists wins.
    /// </summary>
    public class OutlookRegistry : RegistryBase
    {
        /// <summary>
        /// For a given RegistryKey determine if the supplied profile
        /// name exists in the subkeys.
        /// </summary>
        /// <param name="i_key">The RegistryKey to search</param>
        /// <param name="i_profileName">Profile to search for</param>
        /// <returns>True if found, false otherwise.</returns>
        public bool IsProfileNameInThisRegKey(RegistryKey i_key, string i_profileName)
        {
            bool bExist = false;
            // GetSubKeyNames never returns null, so the null test below never fires; an empty list
            // still returns false early.
            List<string> subKeyNames = new List<string>(i_key.GetSubKeyNames());

            if (subKeyNames == null || subKeyNames.Count == 0)
                return bExist;

            // List.Contains is an ordinal, case-sensitive match, so "Work" does not find a subkey
            // named "work".
            if (subKeyNames.Contains(i_profileName))
                bExist = true;

            return bExist;
        }
        /// <summary>
        /// For a given profile name attempt to determine which version
        /// of Outlook the profile was last loaded with.
        /// </summary>
        /// <param name="name">Profile name to determine version for</param>
        /// <returns>Last known version of Outlook for the specified profile</returns>
        public OutlookVersion GetProfileRegistryOutlookVersion(string name)
        {
            OutlookVersion rtnVal = OutlookVersion.Unknown;
            bool bExist = false;

            // The order of probes matters: a name present under both 16.0 and 15.0 reports O2016,
            // because later probes run only while bExist is false.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2016Profiles, true))
            {
                if (key != null)
                {
                    bExist = IsProfileNameInThisRegKey(key, name);
                    if (bExist)
                        rtnVal = OutlookVersion.O2016;
                }
            }

            // Only reached when the 16.0 key is missing or lacks the name; a missing key leaves
            // bExist false and falls through.
            if (!bExist)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2013Profiles, true))
                {
                    if (key != null)
                    {
                        bExist = IsProfileNameInThisRegKey(key, name);
                        if (bExist)
                            rtnVal = OutlookVersion.O2013;
                    }
                }
            }

            if (!bExist)
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2010Profiles, true))
                {
                    if (key != null)
                    {
                        bExist = IsProfileNameInThisRegKey(key, name);
                        if (bExist)
                            rtnVal = OutlookVersion.O2010;
                    }
                }
            }

            // Unknown when no location holds the name, including when none of the three keys
            // exist.
            return rtnVal;
        }
        /// <summary>
        /// Transparently sets the default profile found in the registry for Outlook.
        /// </summary>
        /// <param name="ProfileName">Profile name to make default</param>
        public void SetDefaultProfile(string ProfileName)
        {
            try
            {
                // GetProfileRegistryKey returns null for an unknown name; the Name access below
                // then throws and is logged by the catch, so nothing is written.
                using (RegistryKey profilesKey = GetProfileRegistryKey(ProfileName, false))
                {
                    string subKey = string.Empty;
                    // Later checks overwrite earlier ones, so a key path matching more than one
                    // pattern takes the last match, with 16.0 taking priority.
                    if (profilesKey.Name.Contains("\\Windows NT\\"))
                        subKey = Constants.Outlook2010Profiles;

                    if (profilesKey.Name.Contains("\\15.0\\"))
                        subKey = Constants.Outlook2013;

                    if (profilesKey.Name.Contains("\\16.0\\"))
                        subKey = Constants.Outlook2016;

                    // For the Windows Messaging Subsystem case the value is written on the
                    // Profiles key itself; for 15.0 and 16.0 it goes on the parent Outlook key.
                    using (RegistryKey rKey = Registry.CurrentUser.OpenSubKey(subKey, true))
                    {
                        if (rKey != null)
                            rKey.SetValue("DefaultProfile", ProfileName);
                    }
                }
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in SetDefaultProfile()");
            }
        }
        /// <summary>
        /// Attempt to determine the full path of the installed version of
        /// Outlook if specified, otherwise the highest version found.
        /// </summary>
        /// <param name="installedVersion">The installed version to obtain</param>
        /// <returns>A RegistryKey to the installed version found.</returns>
        public static RegistryKey GetBaseOutlookPathRegistryKey(int installedVersion = 0)
        {
            RegistryKey rKey = null;

            try
            {
                // Reads the 64-bit view of HKLM, so a 32-bit process still sees the native Office
                // keys. They are opened read-only, as a user without administrator rights may read
                // them.
                using (RegistryKey localKey = GetBaseLocalMachineKey())
                {
                    // Zero means newest first: 16.0, then 15.0, then 14.0; null if none exist.
                    if (installedVersion == 0)
                    {
                        rKey = localKey.OpenSubKey(Constants.Outlook2016);
                        if (rKey != null)
                            return rKey;

                        rKey = localKey.OpenSubKey(Constants.Outlook2013);
                        if (rKey != null)
                            return rKey;

                        rKey = localKey.OpenSubKey(Constants.Outlook2010);
                        if (rKey != null)
                            return rKey;

                        if (rKey == null)
                            return rKey;
                    }
                    else
                    {
                        // Any other version number leaves rKey null.
                        switch (installedVersion)
                        {
                            case 14:
                                rKey = localKey.OpenSubKey(Constants.Outlook2010);
                                break;
                            case 15:
                                rKey = localKey.OpenSubKey(Constants.Outlook2013);
                                break;
                            case 16:
                                rKey = localKey.OpenSubKey(Constants.Outlook2016);
                                break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in GetBaseOutlookPathRegistryKey()");
            }

            // The caller owns the returned key and must dispose it; it stays valid after localKey
            // is disposed.
            return rKey;
        }
        /// <summary>
        /// Obtain a list of profile names found in the currently set Outlook profile path found in the registry.
        /// </summary>
        /// <returns>List of profile names or null if there is a problem.</returns>
        public List<string> GetProfileNameList()
        {
            // Stays null when the profiles key is missing: the GetSubKeyNames call on a null key
            // throws and is logged, so callers must test for null, not just empty.
            List<string> ProfileNameList = null;

            try
            {
                using (RegistryKey key = GetOutlookProfilePathRegistryKey(true))
                {
                    ProfileNameList = new List<string>(key.GetSubKeyNames());
                }
            }
            catch (Exception e)
            {
				Log.Error(e, "Exception in GetProfileNameList()");
            }

            return ProfileNameList;
        }

        /// <summary>
        /// For the currently found Outlook profile path determine the full registry path of a profile.
        /// </summary>
        /// <param name="i_ProfileName">Profile name to search for.</param>
        /// <returns>Full registry path of the profile.</returns>
        public string GetProfileRegistryPath(string i_ProfileName = "")
        {
            string sRegKey = string.Empty;
            string sProfilesPath = GetOutlookProfilePath();

            // Avoids a doubled separator when the base path already ends in a backslash; with an
            // empty name the result ends in a backslash.
            if (!sProfilesPath.EndsWith("\\"))
                sRegKey = string.Format("{0}\\{1}", sProfilesPath, i_ProfileName);
            else
                sRegKey = string.Format("{0}{1}", sProfilesPath, i_ProfileName);

            return sRegKey;
        }

        /// <summary>
        /// Obtain the profile RegistryKey for the desired profile.
        /// </summary>
        /// <param name="i_ProfileName">Profile name to search for.</param>
        /// <param name="bWritable">True, if the caller wants to set/delete values in this key.</param>
        /// <returns>A RegistryKey to the profile path or null if not found.</returns>
        public RegistryKey GetProfileRegistryKey(string i_ProfileName, bool bWritable = false)
        {
            RegistryKey rKey = null;

            try
            {
                // A null key throws on GetSubKeyNames and is logged, so the method returns null
                // for both a missing store and a missing profile.
                using (RegistryKey key = GetOutlookProfilePathRegistryKey(true))
                {
                    List<string> subKeyNames = new List<string>(key.GetSubKeyNames());

                    if (subKeyNames == null || subKeyNames.Count == 0)
                        return rKey;

                    // Checking the name list first avoids opening an absent subkey; the match is
                    // case-sensitive as in IsProfileNameInThisRegKey.
                    if (subKeyNames.Contains(i_ProfileName))
                        rKey = key.OpenSubKey(i_ProfileName, bWritable);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "GetProfileRegistryKey() for profile name {0}", i_ProfileName);
            }

            return rKey;
        }
        /// <summary>
        /// Get the RegistryKey that represents the profile path for the currently
        /// found version of Outlook we are using.
        /// </summary>
        /// <param name="bWritable">True if writable, false otherwise. default: true</param>
        /// <returns>A RegistryKey representing the currently found Outlook profile path.</returns>
        public RegistryKey GetOutlookProfilePathRegistryKey(bool bWritable = true)
        {
            RegistryKey rKey = null;

            try
            {
                // If no profile store exists the path is empty, and null is returned rather than
                // HKCU itself.
                string profilePath = GetOutlookProfilePath();
                if (!string.IsNullOrEmpty(profilePath))
                    rKey = Registry.CurrentUser.OpenSubKey(profilePath, bWritable);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in GetOutlookProfilePathRegistryKey()");
            }

            return rKey;
        }
        /// <summary>
        /// For the desired version of Outlook determine the full MAPI profile path.
        /// </summary>
        /// <param name="workingVersion">Desired version of Outlook. Default: Unknown</param>
        /// <returns>A full MAPI path for the desired Outlook profile.</returns>
        public string GetOutlookProfilePath(OutlookVersion workingVersion = OutlookVersion.Unknown)
        {
            string sTempPath = string.Empty;

            try
            {
                switch (workingVersion)
                {
                    // Only the existence of the key is tested; the key is opened writable, so a
                    // key the user cannot write counts as missing and is skipped.
                    case OutlookVersion.Unknown: //Determine based solely on existing registry MAPI profile keys.
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2016Profiles, true))
                        {
                            if (key != null)
                                return (sTempPath = Constants.Outlook2016Profiles);
                        }
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2013Profiles, true))
                        {
                            if (key != null)
                                return (sTempPath = Constants.Outlook2013Profiles);
                        }
                        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Constants.Outlook2010Profiles, true))
                        {
                            if (key != null)
                                return (sTempPath = Constants.Outlook2010Profiles);
                        }

                        // Nothing found leaves the path empty; GetOutlookProfilePathRegistryKey
                        // then returns null.
                        break;
                    case OutlookVersion.O2010:
                        sTempPath = Constants.Outlook2010Profiles;
                        break;
                    case OutlookVersion.O2013:
                        sTempPath = Constants.Outlook2013Profiles;
                        break;
                    case OutlookVersion.O2016:
                        sTempPath = Constants.Outlook2016Profiles;
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in GetOutlookProfilePath() for outlook version {0}", workingVersion);
            }

            return sTempPath;
        }
        /// <summary>
        /// Handles operations needed on profiles marked for deletion by Outlook. 
        /// Deleted profiles are simply marked for deletion and not really deleted.
        /// This means that they will always be available and returned by any Outlook methods.
        /// If one is recreated the DPE has no way to delete them and will always fail.
        /// This allows us to do that operation so we can try the login later.
        /// </summary>
        /// <param name="i_TempProfileName">The profile we are attempting to create.</param>
        /// <param name="i_bRestore">True to restore ownership of the profile. Default: False</param>
        public void DeletedProfileOperations(string i_TempProfileName, bool i_bRestore = false)
        {
            try
            {
                using (RegistryKey key = GetOutlookRegistryDeletedProfilePath())
                {
                    if (key != null)
                    {
                        // Without i_bRestore the marker subkey is removed; DeleteSubKey throws if
                        // it is absent or has children, and that is logged rather than raised.
                        if (!i_bRestore)
                            key.DeleteSubKey(i_TempProfileName);
                        else
                            key.CreateSubKey(i_TempProfileName);
                    }
                }
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in DeletedProfileOperations()");
            }
        }

        /// <summary>
        /// Deletes a profile by name.
        /// </summary>
        /// <param name="i_ProfileName">Profile to delete</param>
        public void DeleteProfile(string i_ProfileName)
        {
            // A blank name would otherwise reach DeleteSubKeyTree and remove the whole profiles
            // key.
            if (string.IsNullOrWhiteSpace(i_ProfileName)) return;
            try
            {
                using (RegistryKey key = GetOutlookProfilePathRegistryKey(true))
                {
                    if (key != null)
                        key.DeleteSubKeyTree(i_ProfileName, true);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in DeleteProfile() for profile name {0}", i_ProfileName);
            }
        }

        /// <summary>
        /// Returns the specific registry path for the version of Outlook querying the registry
        /// for the Deleted Profiles path.
        /// </summary>
        /// <returns>Registry path to the Deleted Profiles registry path for Outlook.</returns>
        public RegistryKey GetOutlookRegistryDeletedProfilePath()
        {
            RegistryKey rKey = null;

            try
            {
                // Same order as the profile store probe, so the deleted list matches the store
                // picked by GetOutlookProfilePath when both sets of keys exist.
                rKey = Registry.CurrentUser.OpenSubKey(Constants.Outlook2016DeletedProfiles, true);
                if (rKey != null)
                    return rKey;

                rKey = Registry.CurrentUser.OpenSubKey(Constants.Outlook2013DeletedProfiles, true);
                if (rKey != null)
                    return rKey;

                rKey = Registry.CurrentUser.OpenSubKey(Constants.Outlook2010DeletedProfiles, true);
                if (rKey != null)
                    return rKey;
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in GetOutlookRegistryDeletedProfilePath()");
            }

            // Null when none of the three keys exist; the caller disposes a returned key.
            return rKey;
        }
        /// <summary>
        /// Scans the profiles in the registry for a desired email address.
        /// Note: This function only returns the first profile found with the specified
        /// email address.
        /// </summary>
        /// <param name="i_EmailAddress">Email address to find</param>
        /// <returns>The first profile name found, otherwise string.Empty</returns>
        public string FindProfileNameForEmailAddress(string i_EmailAddress)
        {
            string sProfileName = string.Empty;

            if (string.IsNullOrEmpty(i_EmailAddress))
                return sProfileName;

            // Profiles are scanned in registry subkey order, so "first" means first in that order.
            List<string> ProfileNames = GetProfileNameList();

            if (ProfileNames != null)
            {
                foreach (string profileName in ProfileNames)
                {
                    bool bFound = CheckProfileEmailAddress(profileName, i_EmailAddress);

                    if (bFound)
                    {
                        return profileName;
                    }
                }
            }

            return sProfileName;
        }

        /// <summary>
        /// Scans the registry for outlook profiles that contain an OST/PST file path containing
        /// the desired email address.
        /// </summary>
        /// <param name="i_EmailAddress">Email address to find</param>
        /// <returns>List of matching profiles</returns>
        public List<string> FindProfilesForEmailAddress(string i_EmailAddress)
        {
            List<string> profileNames = new List<string>();

            if (string.IsNullOrEmpty(i_EmailAddress))
                return profileNames;

            List<string> registryProfileNames = GetProfileNameList();

            if (registryProfileNames != null)
            {
                foreach (string registryProfileName in registryProfileNames)
                {
                    bool bFound = CheckProfileEmailAddress(registryProfileName, i_EmailAddress);

                    if (bFound)
                    {
                        profileNames.Add(registryProfileName);
                    }
                }
            }

            return profileNames;
        }

        /// <summary>
        /// Collects the OST paths before deleting the profile, since they are read from the profile
        /// keys that DeleteProfile removes.
        /// </summary>
        public bool DeleteProfileAndOST(string profileName)
        {
            if (string.IsNullOrWhiteSpace(profileName))
            {
                Log.Information("DeleteProfileAndOST: Empty profile name specified, nothing to do.");
                return false;
            }

            bool result = false;

            try
            {
                List<string> ostPaths = new List<string>();
                ostPaths.AddRange(FindProfileOSTPaths(profileName));

                Log.Information("Removing Outlook profile '{0}'", profileName);
                this.DeleteProfile(profileName);
                Log.Information("Removing {0} orphaned .OST files", ostPaths.Count);
                // Runs even if DeleteProfile failed, because DeleteProfile logs its own errors
                // rather than throwing; a true result means no exception, not that everything was
                // removed.
                ostPaths.DeleteFiles();

                result = true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{0} DeleteProfilesWithEmailAddress failed", Resource.ExceptionIn);
            }

            return result;
        }

        public List<string> FindProfilePSTPaths(string i_ProfileName)
        {
            return FindProfileKeyValues(i_ProfileName, "001f6700");
        }

        public List<string> FindProfileOSTPaths(string i_ProfileName)
        {
            return FindProfileKeyValues(i_ProfileName, "001f6610");
        }

        /// <summary>
        /// Looks for the given binary value under every direct subkey of the profile and returns
        /// one decoded string per subkey holding it; empty list for an empty or unknown profile.
        /// </summary>
        private List<string> FindProfileKeyValues(string i_ProfileName, string valueName)
        {
            List<string> paths = new List<string>();

            if (String.IsNullOrEmpty(i_ProfileName))
                return paths;

            try
            {
                using (RegistryKey profileKey = GetProfileRegistryKey(i_ProfileName))
                {
                    if (profileKey == null)
                        return paths;

                    List<string> subKeyNames = new List<string>(profileKey.GetSubKeyNames());

                    foreach (string subKeyName in subKeyNames)
                    {
                        using (RegistryKey curKey = profileKey.OpenSubKey(subKeyName))
                        {
                            if (curKey != null)
                            {
                                var pstBytes = curKey.GetValue(valueName);
                                if (pstBytes != null)
                                {
                                    // A value of another kind than binary makes this cast throw,
                                    // ending the scan with the paths collected so far.
                                    string pstPath = ((byte[])pstBytes).ArrayToString();
                                    paths.Add(pstPath);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "{0} FindProfileKeyValues for profile '{1}'", Resource.ExceptionIn, i_ProfileName);
            }

            return paths;
        }

        /// <summary>
        /// For the specified profile attempts to determine if a particular email address
        /// has its PST/OST MAPIUID in the profile. 
        /// </summary>
        /// <param name="i_ProfileName">Profile name to search</param>
        /// <param name="email">Email address to search for</param>
        /// <returns>True if match, false otherwise.</returns>
        public bool CheckProfileEmailAddress(string i_ProfileName, string email)
        {
            try
            {
                //This path is always constant. This is the path where the desired MAPIUID is stored in 
                //the appropriate two byte values.
                using (RegistryKey profile = GetProfileRegistryKey(i_ProfileName))
                {
                    if (profile == null)
                        return false;

                    //Open the path that tells us where the MAPIUID is stored.
                    using (RegistryKey pstUIDKey = profile.OpenSubKey(Constants.ProfileRootSection))
                    {
                        if (pstUIDKey == null)
                            return false;

                        //We've opened a path in the registry for MAPIUIDs. Read this value.
                        //It indicates the path in the profile where the particular pst or ost is stored.
                        //The value we are looking for will be found in its parent directory.
                        byte[] pstPath = (byte[])pstUIDKey.GetValue("01023d15");

                        if (pstPath == null)
                            return false;

                        //Format the value as a hex string.
                        string newpstLookup = BitConverter.ToString(pstPath).Replace("-", string.Empty);

                        using (RegistryKey key = profile.OpenSubKey(newpstLookup))
                        {
                            if (key == null)
                                return false;

                            //The IMAP account is usually stored in this value
                            //just check to see if its the address we are looking for.
                            var value = key.GetValue("001f3d16");
                            if (value != null)
                            {
                                var a_address = ((byte[])value).ArrayToString();

                                if (!string.IsNullOrEmpty(a_address))
                                {
                                    //Check for match and return.
                                    if (email.CompareIgnoreCase(a_address))
                                        return true;
                                }
                            }

                            //This is the common Exchange GUID store indicator, attempt to read the address
                            //from this value is found.
                            value = key.GetValue("001f6620");
                            if (value != null)
                            {
                                var a_address = ((byte[])value).ArrayToString();
                                string strippedAddress = StripSMTPPrefix(a_address);

                                if (!string.IsNullOrEmpty(strippedAddress))
                                {
                                    //Check for match and return.
                                    if (email.CompareIgnoreCase(strippedAddress))
                                        return true;
                                }
                            }

                            //Usually this is where the Email account associated with the PST is stored
                            value = key.GetValue("001f663d");
                            if (value != null)
                            {
                                var a_address = ((byte[])value).ArrayToString();
                                string strippedAddress = StripSMTPPrefix(a_address);

                                if (!string.IsNullOrEmpty(strippedAddress))
                                {
                                    //Check for match and return.
                                    if (email.CompareIgnoreCase(strippedAddress))
                                        return true;
                                }
                            }
                        }//using
                    }//using
                }//using
            }
            catch (Exception ex)
            {
				Log.Error(ex, "Exception in FindProfileEmailAddress()");
            }

            //Not found
            return false;
        }
        /// <summary>
        /// Obtains the latest, find anyway, version of Outlook installed on the system.
        /// </summary>
        /// <returns>Latest version of outlook installed, 0 if its not installed.</returns>
        public static int GetInstalledOutlookVersion()
        {
            int installedVersion = 0;

            try
            {
                // CurVer holds a ProgID such as "Outlook.Application.16", of which only the
                // trailing number is kept.
                using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(Constants.OutlookCurrentVersion))
                {
                    if (key == null)
                        return installedVersion;

                    // A key without a default value makes ToString throw on null; that and a
                    // non-numeric suffix are logged and give 0.
                    string a_version = key.GetValue(null).ToString();

                    if (!string.IsNullOrWhiteSpace(a_version))
                    {
                        a_version = a_version.Replace("Outlook.Application.", "");
                        installedVersion = Convert.ToInt32(a_version.Trim());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in GetInstalledOutlookVersion()");
            }

            return installedVersion;
        }
        /// <summary>
        /// Obtains the current installed bitness of the installed active Outlook version.
        /// </summary>
        /// <returns>Either 32 or 64 for the installed bitness.</returns>
        public static int GetBitnessOfInstalledOutlookVersion()
        {
            // 32 is returned whenever the bitness cannot be read, including when Outlook is not
            // installed.
            int installedBitness = 32;

            try
            {
                // A version of 0 makes GetBaseOutlookPathRegistryKey fall back to the newest
                // Outlook key found.
                using (RegistryKey activeOutlookKey = OutlookRegistry.GetBaseOutlookPathRegistryKey(GetInstalledOutlookVersion()))
                {
                    if (activeOutlookKey == null)
                        return installedBitness;

                    string bitness = activeOutlookKey.GetKeyText("Bitness", true);
                    // Any text containing "64", such as "x64", counts as 64-bit.
                    if (!string.IsNullOrWhiteSpace(bitness) && bitness.ContainsIgnoreCase("64"))
                    {
                        installedBitness = 64;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in GetBitnessOfInstalledOutlookVersion()");
            }

            return installedBitness;
        }

        /// <summary>
        /// The prefix test is case-sensitive, so "smtp:" stays in place and the later comparison
        /// fails.
        /// </summary>
        internal string StripSMTPPrefix(string instr)
        {
            string address = instr;

            if (address.StartsWith("SMTP:"))
                address = address.Substring(5);

            return address;
        }

        /// <summary>
        /// Returns every Exchange account name in the current profile store; a name repeats if it
        /// appears in several profiles.
        /// </summary>
        public IEnumerable<string> FindAccounts()
        {
            var list = new List<string>();

            EnumerateOutlookProfiles((profileName, accountName) =>
            {
                list.Add(accountName);
            });

            return list;
        }

        public IEnumerable<string> FindProfileName(string address)
        {
            var list = new List<string>();

            EnumerateOutlookProfiles((profileName, accountName) =>
            {
                if (string.Equals(accountName, address, StringComparison.InvariantCultureIgnoreCase))
                    list.Add(profileName);
            });

            return list;
        }
        /// <summary>
        /// Takes in an action performed on the profile name and a matching account name.
        /// </summary>
        private void EnumerateOutlookProfiles(Action<string, string> handler)
        {
            try
            {
                // Opened read-only, unlike the writable probe inside GetOutlookProfilePath, so the
                // key can be missing here even though that probe found it.
                using (var key = GetOutlookProfilePathRegistryKey(false))
                {
                    // The null checks keep a missing key or profile empty instead of throwing.
                    foreach (var profileName in key?.GetSubKeyNames() ?? Enumerable.Empty<string>())
                    {
                        using (var profileKey = key?.OpenSubKey(profileName + "\\" + Constants.ServicesKey))
                        {
                            foreach (var accountKeyName in profileKey?.GetSubKeyNames() ?? Enumerable.Empty<string>())
                            {
                                using (var accountKey = profileKey?.OpenSubKey(accountKeyName))
                                {
                                    if (accountKey?.GetValue("Service Name") as string == "MSEMS")
                                    {
                                        var accountName = accountKey.GetValue("Account Name") as string;

                                        if (!string.IsNullOrWhiteSpace(accountName))
                                        {
                                            handler(profileName, accountName);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure stops the enumeration, so the handler may already have been called
                // for some accounts.
                Log.Error(ex, "");
            }
        }

    }
}
