/*
 * Creates Outlook MAPI profiles through Redemption's ProfMan and RDOSession objects and the
 * profile's registry keys. It also renames a profile's Exchange account and attaches PST files
 * from another profile. DoProfileGeneration first tries GenerateSkeletonProfile. If that fails, it
 * logs on to a hosted Exchange mailbox through ConnectToExchange and ConnectViaRedemption, which
 * yields a temporary profile. CopyProfile then copies that profile to the requested name,
 * GatherCriticalEntries reads the mailbox addresses from the temporary profile into two instance
 * fields, and ModifyCopiedProfile writes them into the copy. Every COM wrapper is handed to
 * SafeReleaseComObject in a finally block.
 */
using Redemption;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32;
using Polly;

namespace RedemptionCommon
{
    /// <summary>
    /// Holds only the two address fields as state. Those fields carry values from
    /// GatherCriticalEntries to ModifyCopiedProfile, so on one instance a later call can see values
    /// left by an earlier one.
    /// </summary>
    public class RedCommon : OutlookAgentLib.IRedemptionCommon
    {
        /// <summary>
        /// Mailbox address without the "SMTP:" prefix, set by GatherCriticalEntries. While it is
        /// empty, ModifyCopiedProfile skips its mailbox-section rewrite.
        /// </summary>
        internal String m_OnMicrosoftAddress = String.Empty;
        /// <summary>
        /// The same address with the "SMTP:" prefix, e.g. "x" is stored here as "SMTP:x". It is
        /// written into the copied profile's store, transport and mailbox sections.
        /// </summary>
        internal String m_OnMicrosoftSMTPAddress = String.Empty;

        public RedCommon()
        {
        }

        /// <summary>
        /// Builds the profile directly. It adds a profile and an MSEMS service, then finds the
        /// provider whose UID equals the value under emsmdbSectionUidTag in the global section and
        /// writes the address and user name into it. The first match supplies a second UID, read
        /// from the service's section. A second pass writes the address into the provider with that
        /// UID. It returns true once the steps run without an exception, whether or not either pass
        /// found its provider. On an exception it returns false after deleting the partly built
        /// profile.
        /// </summary>
        internal bool GenerateSkeletonProfile(OutlookAgentLib.ProgramArguments pa)
        {
            bool fRetVal = false;
            ProfMan.IProfiles rdoProfiles = null;
            ProfMan.Profile rdoEditProfile = null;
            ProfMan.ProfSect rdoMessageStoreProvider = null;
            ProfMan.ProfSect rdoAllStoreProvider = null;
            ProfMan.ProfSect rdoMessageStoreProfSect = null;
            ProfMan.Service rdoService = null;
            String msgStoreProviderUID = String.Empty;
            String allStoreProviderUID = String.Empty;

            const int smtpAddressTag = 0x6641001F;
            const int userNameTag = 0x3D16001F;
            const int altUserNameTag = 0x6658001F;
            const int displayNameTag = 0x3001001F;      // PR_DISPLAY_NAME
            const int emsmdbSectionUidTag = 0x3D150102;

            try
            {
                OutlookAgentLib.Log.Information("Loading ProfMan");
                rdoProfiles = OutlookAgentLib.ProfManLoader.new_Profiles();

                OutlookAgentLib.Log.Information("Adding Profile name '{0}'", pa.ProfileName);
                rdoEditProfile = rdoProfiles.Add(pa.ProfileName, false, false, 0);
                OutlookAgentLib.Log.Information("Adding MSEMS");
                rdoService = rdoEditProfile.Services.Add("MSEMS", "Microsoft Exchange", false, 0);

                OutlookAgentLib.Log.Verbose("Get key name of message store provider");
                rdoMessageStoreProfSect = rdoEditProfile.GlobalProfSect;
                // The UID the first loop looks for; providers are compared against it as strings.
                msgStoreProviderUID = rdoMessageStoreProfSect[emsmdbSectionUidTag];
                // The provider collection is walked from 1 to Count inclusive.
                for (int providerIndex = 1; providerIndex <= rdoService.Providers.Count; providerIndex++)
                {
                    ProfMan.Provider rdoProvider = rdoService.Providers[providerIndex];
                    if (rdoProvider.UID == msgStoreProviderUID)
                    {
                        OutlookAgentLib.Log.Verbose("Modifying 'all stores provider' SMTP: " + pa.Address + " UserName: " + pa.UserName);
                        rdoAllStoreProvider = rdoProvider.ProfSect;
                        rdoAllStoreProvider[displayNameTag] = pa.Address;
                        // The SMTP value is stored with its "SMTP:" prefix, while the display name
                        // gets the bare address.
                        rdoAllStoreProvider[smtpAddressTag] = "SMTP:" + pa.Address;
                        rdoAllStoreProvider[userNameTag] = pa.UserName;
                        rdoAllStoreProvider[altUserNameTag] = pa.UserName;
                        // allStoreProviderUID is set only inside this match. If no provider
                        // matched, it stays empty and the second loop looks for an empty UID.
                        allStoreProviderUID = rdoService.ProfSect[0x3D000102];
                        rdoAllStoreProvider[0x3D17001F] = "" ;
                        break;
                    }
                }

                // Runs after the first loop because it needs the UID that loop reads from the
                // service section.
                for (int providerIndex = 1; providerIndex <= rdoService.Providers.Count; providerIndex++)
                {
                    ProfMan.Provider rdoProvider = rdoService.Providers[providerIndex];
                    if (rdoProvider.UID == allStoreProviderUID)
                    {
                        OutlookAgentLib.Log.Verbose("Modifying 'Message Store Section' SMTP: " + pa.Address);
                        rdoMessageStoreProvider = rdoProvider.ProfSect;
                        rdoMessageStoreProvider[smtpAddressTag] = "SMTP:" + pa.Address;
                        rdoMessageStoreProvider[displayNameTag] = pa.Address;
                        break;
                    }
                }
               
                OutlookAgentLib.Log.Information("Successfully created profile '{0}'", pa.ProfileName);

                fRetVal = true;
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error(e, "Exception constructing profile");
                // A profile added before the failure is removed, so the fallback can copy to its
                // name.
                if (rdoEditProfile != null)
                    new OutlookAgentLib.OutlookRegistry().DeleteProfile(pa.ProfileName);
            }
            finally
            {
                // Sections and the service are released before the profile and the profile
                // collection that produced them. A null here is skipped, so an early failure
                // leaves nothing to release.
                SafeReleaseComObject(rdoMessageStoreProvider);
                SafeReleaseComObject(rdoAllStoreProvider);
                SafeReleaseComObject(rdoMessageStoreProfSect);
                SafeReleaseComObject(rdoService);
                SafeReleaseComObject(rdoEditProfile);
                SafeReleaseComObject(rdoProfiles);
            }
            return fRetVal;
        }
        /// <summary>
        /// Finds the profile named i_TemporaryProfileName and copies it to pa.ProfileName. It
        /// returns true only when a matching name was found and Copy returned without throwing,
        /// because fRetVal is set after the copy call. Exceptions are logged and give false.
        /// </summary>
        internal bool CopyProfile(string i_TemporaryProfileName, OutlookAgentLib.ProgramArguments pa)
        {
            bool fRetVal = false;
            ProfMan.IProfiles rdoProfiles = null;
            ProfMan.Profile rdoCopyOfProfile = null;

            try
            {
                rdoProfiles = OutlookAgentLib.ProfManLoader.new_Profiles();
                if (rdoProfiles == null)
                {
                    OutlookAgentLib.Log.Error("CopyProfile: ProfManLoader.new_Profiles returned null.");
                    return false;
                }

                int intProfileNumber = 0;

                OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.ProfilesInCollection);
                
                // Logs every profile name first, so the log shows what was present even when no
                // match is found.
                for (int profileIndex = 1; profileIndex <= rdoProfiles.Count; profileIndex++)
                {
                    OutlookAgentLib.Log.Information(string.Format("\t{0}: {1}", OutlookAgentLib.Resource.Name, rdoProfiles[profileIndex].Name));
                }

                for (int profileIndex = 1; profileIndex <= rdoProfiles.Count; profileIndex++)
                {
                    // CompareTo equals 0 only for names that compare equal culture-sensitively and
                    // with case. Only the first match is copied.
                    if (rdoProfiles[profileIndex].Name.CompareTo(i_TemporaryProfileName) == 0)
                    {
                        rdoCopyOfProfile = rdoProfiles[profileIndex].Copy(pa.ProfileName);
                        intProfileNumber = profileIndex;
                        fRetVal = true;
                        break;
                    }
                }

                // This return still runs the finally block, so the collection is released on every
                // exit.
                if (rdoCopyOfProfile == null || intProfileNumber == 0)
                    return fRetVal;
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.ExceptionIn + " CopyProfile: " + e.Message);
            }
            finally
            {
                SafeReleaseComObject(rdoCopyOfProfile);
                SafeReleaseComObject(rdoProfiles);
                // The item wrappers returned by the rdoProfiles indexer are never released one by
                // one. Forcing a collection and waiting for finalizers lets them go before the
                // method returns.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return fRetVal;
        }


        /// <summary>
        /// Entry point for profile creation. It returns InvalidProgramArgs when any of the four
        /// required arguments is null or empty. On success it sets the default profile when asked.
        /// Exceptions are mapped to LogOnError or Fail.
        /// </summary>
        public OutlookAgentLib.ProfileResults DoProfileGeneration(OutlookAgentLib.ProgramArguments pa)
        {
            if (string.IsNullOrEmpty(pa.ProfileName) || string.IsNullOrEmpty(pa.Address) || 
                string.IsNullOrEmpty(pa.UserName) || string.IsNullOrEmpty(pa.Identity))
            {
                return OutlookAgentLib.ProfileResults.InvalidProgramArgs;
            }

            OutlookAgentLib.ProfileResults result = OutlookAgentLib.ProfileResults.Fail;
            RDOSession rdoSession = null;
            RDOProfiles rdoProfiles = null;
            RDOFolder rdoFolder = null;
            string tempProfileName = string.Empty;
            OutlookAgentLib.OutlookRegistry otlReg = new OutlookAgentLib.OutlookRegistry();

            try
            {
                // The Redemption fallback below runs only when the ProfMan path failed. When
                // ProfMan succeeds, control goes straight to the default-profile step.
                if (!GenerateSkeletonProfile(pa))
                {
                    OutlookAgentLib.Log.Error($"\"ProfMan \"{OutlookAgentLib.Resource.LogonFailed}: {pa.Address}");
                    OutlookAgentLib.Log.Information("Trying alternate Redemption method");

                    // The address is XML-escaped first, e.g. "a&b" becomes "a&amp;b". A null
                    // session means logon failed, and the method returns LogOnError.
                    rdoSession = ConnectToExchange(SecurityElement.Escape(pa.Address), "DUAFakePassword", pa.UserName, pa.AadAuthority, pa.ExchangeEndpoint);

                    if (rdoSession == null)
                    {
                        OutlookAgentLib.Log.Error($"{OutlookAgentLib.Resource.LogonFailed}: {pa.Address}");
                        return OutlookAgentLib.ProfileResults.LogOnError;
                    }
                    
                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.GettingTempName);
                    // The logon created this profile under its own name. It is the source that
                    // CopyProfile looks for and that GatherCriticalEntries reads.
                    tempProfileName = rdoSession.ProfileName;
                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.SessionOK);

                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.DisablingDPE);
                    // DeletedProfileOperations is called with false before the copy. It is called
                    // with true after the copy and again in the finally block whenever
                    // tempProfileName is set.
                    otlReg.DeletedProfileOperations(tempProfileName, false);
                    
                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.GettingSessionProfiles);
                    rdoProfiles = rdoSession.Profiles;

                    if (rdoProfiles == null)
                    {
                        return OutlookAgentLib.ProfileResults.NoProfilesFound;
                    }

                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.CopyingProfile);
                    // The copy must exist under pa.ProfileName before ModifyCopiedProfile opens
                    // that profile's registry key.
                    if (!CopyProfile(tempProfileName, pa))
                    {
                        return OutlookAgentLib.ProfileResults.Fail;
                    }

                    otlReg.DeletedProfileOperations(tempProfileName, true);

                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.GatheringProperties);
                    // Must run before ModifyCopiedProfile, since it fills the two address fields
                    // the next step writes.
                    GatherCriticalEntries(otlReg, tempProfileName);

                    OutlookAgentLib.Log.Information(OutlookAgentLib.Resource.FixupProfile);
                    ModifyCopiedProfile(otlReg, pa.ProfileName, pa.UserName);

                    // Logs off only after the registry work, so the session that created the
                    // temporary profile stays open throughout.
                    if (rdoSession.LoggedOn)
                    {
                        rdoSession.Logoff();
                    }
                }

                // Reached on both the ProfMan path and the fallback path.
                if (pa.SetAsDefaultProfile)
                {
                    OutlookAgentLib.Log.Information($"{OutlookAgentLib.Resource.SettingDefaultProfileTo} '{pa.ProfileName}'");
                    otlReg.SetDefaultProfile(pa.ProfileName);
                }

                result = OutlookAgentLib.ProfileResults.Success;
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error(e, "Exception in DoProfileGeneration");
                // The "MAPI_E_LOGON_FAILED" check is case-sensitive, while "dns lookup" is checked
                // after lowercasing. A message "DNS Lookup failed" therefore gives LogOnError, and
                // any other message gives Fail.
                if (e.Message.Contains("MAPI_E_LOGON_FAILED") || e.Message.ToLower().Contains("dns lookup"))
                {
                    OutlookAgentLib.Log.Error(OutlookAgentLib.Resource.LogonFailed);
                    result = OutlookAgentLib.ProfileResults.LogOnError;
                }
                else
                {
                    result = OutlookAgentLib.ProfileResults.Fail;
                }
            }
            finally
            {
                // Runs on every exit, including the early returns. After the return for a null
                // session, tempProfileName is still empty and this step is skipped.
                if (!string.IsNullOrEmpty(tempProfileName))
                {
                    otlReg.DeletedProfileOperations(tempProfileName, true);
                }
                SafeReleaseComObject(rdoFolder);
                SafeReleaseComObject(rdoProfiles);
                SafeReleaseComObject(rdoSession);
                rdoFolder = null;
                rdoProfiles = null;
                rdoSession = null;
                // Releasing first and then forcing collection and finalization frees any wrappers
                // the method obtained without releasing them explicitly.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            return result;
        }

        /// <summary>
        /// Logs on to an existing profile and renames each account named "Microsoft Exchange" (any
        /// letter case) to accountName, saving each change. It returns Success even when no account
        /// matched. Any exception stops the loop and returns Fail.
        /// </summary>
        public OutlookAgentLib.ProfileResults SetProfileAccountName(string profileName, string accountName)
        {
            OutlookAgentLib.Log.Verbose("SetProfileAccountName started");

            OutlookAgentLib.ProfileResults fRetVal = OutlookAgentLib.ProfileResults.Fail;
            RDOSession rdoSession = null;
            RDOAccounts rdoAccounts = null;

            try
            {
                rdoSession = OutlookAgentLib.RedemptionLoader.new_RDOSession();
                if (rdoSession == null)
                {
                    OutlookAgentLib.Log.Error("SetProfileAccountName: RedemptionLoader.new_RDOSession returned null.");
                    return OutlookAgentLib.ProfileResults.Fail;
                }

                rdoSession.MAPITimeoutShort = false;
                // Logs on with the profile name only; the remaining parameters are passed as
                // Type.Missing.
                rdoSession.Logon(profileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                rdoAccounts = rdoSession.Accounts;

                // Accounts are fetched by index from 1 to Count inclusive.
                for (int accountIndex = 1; accountIndex <= rdoAccounts.Count; accountIndex++)
                {
                    RDOAccount rdoAccount = null;

                    try
                    {
                        rdoAccount = rdoAccounts.Item(accountIndex);

                        if (string.Equals(rdoAccount.Name, "Microsoft Exchange", StringComparison.InvariantCultureIgnoreCase))
                        {
                            OutlookAgentLib.Log.Information("Setting profile '" + profileName + "' account name to '" + accountName + "'");

                            rdoAccount.Name = accountName;
                            rdoAccount.Save();
                        }
                    }
                    finally
                    {
                        // Each account is released in its own finally block. An account whose
                        // rename throws is still released before the exception reaches the outer
                        // catch.
                        SafeReleaseComObject(rdoAccount);
                    }
                }

                fRetVal = OutlookAgentLib.ProfileResults.Success;
                return fRetVal;
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error(e, "");
                return fRetVal = OutlookAgentLib.ProfileResults.Fail;
            }
            finally
            {

                // The null check is needed because the session may never have been created. Logoff
                // runs before release in every outcome.
                if (rdoSession != null && rdoSession.LoggedOn)
                {
                    rdoSession.Logoff();
                }
                SafeReleaseComObject(rdoAccounts);
                rdoAccounts = null;
                SafeReleaseComObject(rdoSession);
                rdoSession = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }

        /// <summary>
        /// Attaches to pa.ProfileName the PST files found in the registry of pa.SourceProfileName.
        /// It returns Success without work when PreviousAddress is empty or no PST path is found.
        /// It returns InvalidProgramArgs when SourceProfileName is empty, LogOnError when no
        /// session can be created, and Fail when logon or later steps throw.
        /// </summary>
        public OutlookAgentLib.ProfileResults TransferPSTsFromOldProfile(OutlookAgentLib.ProgramArguments pa)
        {
            OutlookAgentLib.Log.Verbose("TransferPSTsFromOldProfile started");
            OutlookAgentLib.ProfileResults fRetVal = OutlookAgentLib.ProfileResults.Success;
            if (string.IsNullOrEmpty(pa.PreviousAddress))
            {
                OutlookAgentLib.Log.Verbose("PreviousAddress is null or empty. PSTs will not be transferred");
                return fRetVal;
            }
            RDOSession rdoSession = null;
            List<String> foundPSTPaths = new List<String>();
            OutlookAgentLib.OutlookRegistry otlReg = new OutlookAgentLib.OutlookRegistry();

            try
            {
                if (string.IsNullOrEmpty(pa.SourceProfileName))
                {
                    OutlookAgentLib.Log.Verbose("oldProfileName is null or empty. PSTs will not be transferred");
                    return fRetVal = OutlookAgentLib.ProfileResults.InvalidProgramArgs;
                }

                // The paths come from the source profile's registry; the source profile itself is
                // never logged on to.
                foundPSTPaths = otlReg.FindProfilePSTPaths(pa.SourceProfileName);
                OutlookAgentLib.Log.Verbose("Found {0} PST paths", foundPSTPaths.Count);

                if (0 < foundPSTPaths.Count)
                {
                    try
                    {
                        rdoSession = OutlookAgentLib.RedemptionLoader.new_RDOSession();
                        if (rdoSession == null)
                        {
                            OutlookAgentLib.Log.Error($"{OutlookAgentLib.Resource.UnableToLogin} '{pa.ProfileName}'");
                            return OutlookAgentLib.ProfileResults.LogOnError;
                        }

                        rdoSession.MAPITimeoutShort = false;
                        // Logs on to the new profile, because the stores are added to the profile
                        // being set up.
                        rdoSession.Logon(pa.ProfileName, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        StringBuilder sbInfo = new StringBuilder();
                        sbInfo.AppendLine(OutlookAgentLib.Resource.AttachingTheFollowing);
                    
                        foreach (string pstPath in foundPSTPaths)
                        {
                            sbInfo.AppendLine(pstPath);
                        }

                        OutlookAgentLib.Log.Information(sbInfo.ToString());

                        // Each PST is added with its file name as the display name, e.g. a path
                        // ending in "Archive.pst" gives "Archive". A failing file is only warned
                        // about, so the others are still tried and the result stays Success.
                        foreach (string pstPath in foundPSTPaths)
                        {
                            try
                            {
                                string displayName = Path.GetFileNameWithoutExtension(pstPath);
                                rdoSession.Stores.AddPSTStore(pstPath, rdoStoreType.olStoreDefault, displayName);
                            }
                            catch (Exception e)
                            {
                                OutlookAgentLib.Log.Warning($"{OutlookAgentLib.Resource.ErrorAttachingPST} '{pstPath}' {OutlookAgentLib.Resource.ToNewProfile}: {e.Message}");
                            }
                        }

                        fRetVal = OutlookAgentLib.ProfileResults.Success;

                        if (rdoSession.LoggedOn)
                        {
                            rdoSession.Logoff();
                        }
                    }
                    catch (Exception e)
                    {
                        // The PSTs were not attached, so the transfer fails.
                        OutlookAgentLib.Log.Warning($"{OutlookAgentLib.Resource.ExceptionIn}: '{e.Message}'");
                        fRetVal = OutlookAgentLib.ProfileResults.Fail;
                    }
                }
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error($"{OutlookAgentLib.Resource.ExceptionIn} TransferPSTsFromOldProfile: {e.Message}");
                fRetVal = OutlookAgentLib.ProfileResults.Fail;
            }
            finally
            {
                // Only the session is released here. Logoff happens inside the inner try, so a
                // failure before that point leaves the session to this release.
                SafeReleaseComObject(rdoSession);
                rdoSession = null;
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
            return fRetVal;
        }

        /// <summary>
        /// Logs and delegates to ConnectViaRedemption with the address, password and user name. Any
        /// exception is logged and gives null, so callers only need to test for null.
        /// </summary>
        public RDOSession ConnectToExchange(string smtpAddress, string password, string username, string aadAuthority, string exchangeEndpoint)
        {
            RDOSession rdoSession = null;
            try
            {
                OutlookAgentLib.Log.Information($"{OutlookAgentLib.Resource.LoggingInWith}: {smtpAddress}");

                OutlookAgentLib.Log.Warning("create session using username/password");
                rdoSession = ConnectViaRedemption(smtpAddress, password, username);
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error(e, $"General Exception in 'ConnectToExchange()' {Environment.NewLine}");
            }
            return rdoSession;
        }

        /// <summary>
        /// Logs on to a hosted Exchange mailbox and returns the session, which the caller then owns
        /// and must release. It returns null for a blank address or password, when no session can
        /// be created, or when the logon did not yield a usable Exchange connection.
        /// </summary>
        public RDOSession ConnectViaRedemption(string smtpAddress, string passwordOrAccessToken, string username = "")
        {
            RDOSession rdoSession = null;
            // Starts at olNoExchange, the value that counts as failure below.
            rdoExchangeConnectionMode exchangeConnectionMode = rdoExchangeConnectionMode.olNoExchange;

            if (String.IsNullOrWhiteSpace(smtpAddress) || String.IsNullOrWhiteSpace(passwordOrAccessToken))
            {
                OutlookAgentLib.Log.Error("'ConnectViaRedemption()' requires valid smtpAddress and accessToken input");
                return rdoSession;
            }

            try
            {
                rdoSession = OutlookAgentLib.RedemptionLoader.new_RDOSession();
                if (rdoSession == null)
                {
                    OutlookAgentLib.Log.Error("ConnectViaRedemption: RedemptionLoader.new_RDOSession returned null.");
                    return null;
                }

                // Set before logon, since it has to be in place when LogonHostedExchangeMailbox
                // runs.
                rdoSession.SkipAutodiscoverLookupInAD = true;

                OutlookAgentLib.Log.Verbose("Creating an RDOSession.");
                rdoSession.LogonHostedExchangeMailbox(smtpAddress, username, passwordOrAccessToken);

                OutlookAgentLib.Log.Verbose("... RDOSession created.");

                try
                {
                    // Logon can return without throwing and still fail. An empty profile name or
                    // the olNoExchange mode is treated as failure, the session is released, and
                    // null is returned.
                    exchangeConnectionMode = rdoSession.ExchangeConnectionMode;

                    if (string.IsNullOrWhiteSpace(rdoSession.ProfileName) || exchangeConnectionMode == rdoExchangeConnectionMode.olNoExchange)
                    {
                        OutlookAgentLib.Log.Information($"'LogonHostedExchangeMailbox' appears to have failed for address '{smtpAddress}'{Environment.NewLine}");
                        SafeReleaseComObject(rdoSession);
                        return null;
                    }
                }
                catch (Exception e)
                {
                    // Reading these properties can itself throw; that is also treated as a failed
                    // logon and the session is released.
                    OutlookAgentLib.Log.Information("'LogonHostedExchangeMailbox' appears to have failed for address '" + smtpAddress + "' - " + e.Message + Environment.NewLine);
                    SafeReleaseComObject(rdoSession);
                    return null;
                }              
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error(e, $"General Exception in 'ConnectViaRedemption()' {Environment.NewLine}");
                // The local is nulled after release, so the method never returns a released
                // wrapper.
                SafeReleaseComObject(rdoSession);
                rdoSession = null;
            }

            return rdoSession;
        }

        /// <summary>
        /// Scans every subkey of the profile's registry key for sections that have the value
        /// "001e6750". It reads their "001f6641" bytes as a string into the two address fields.
        /// Later matching subkeys overwrite earlier ones. Exceptions are logged and swallowed,
        /// leaving the fields as they were.
        /// </summary>
        internal void GatherCriticalEntries(OutlookAgentLib.OutlookRegistry otlReg, string profileName)
        {
            RegistryKey regKey = null;

            try
            {
                using (regKey = otlReg.GetProfileRegistryKey(profileName, false))
                {
                    List<String> subkeynames = new List<String>(regKey.GetSubKeyNames());

                    foreach (string subKeyName in subkeynames)
                    {
                        // Opened without write access, since this method only reads.
                        using (RegistryKey regKey1 = regKey.OpenSubKey(subKeyName))
                        {
                            var mailboxMark = regKey1.GetValue("001e6750");
                            if (null != mailboxMark)
                            {
                                Object smtpAddressValue = regKey1.GetValue("001f6641");
                                if (null != smtpAddressValue)
                                {
                                    m_OnMicrosoftSMTPAddress = OutlookAgentLib.ByteArrayExtensions.ArrayToString((byte[])smtpAddressValue);

                                    // Fills both fields from either form. "SMTP:x" gives address
                                    // "x", while a bare "x" gives SMTP "SMTP:x". The prefix test
                                    // is case-sensitive.
                                    if (m_OnMicrosoftSMTPAddress.StartsWith("SMTP:"))
                                    {
                                        m_OnMicrosoftAddress = m_OnMicrosoftSMTPAddress.Substring(5);
                                    }
                                    else
                                    {
                                        m_OnMicrosoftAddress = m_OnMicrosoftSMTPAddress;
                                        m_OnMicrosoftSMTPAddress = "SMTP:" + m_OnMicrosoftSMTPAddress;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error($"{OutlookAgentLib.Resource.ExceptionIn} GatherCriticalEntries: {e.Message}");
            }
        }

        /// <summary>
        /// Rewrites the copied profile's registry sections with the addresses held in the two
        /// fields and with userName. Any exception is logged and rethrown to DoProfileGeneration.
        /// </summary>
        internal void ModifyCopiedProfile(OutlookAgentLib.OutlookRegistry otlReg, string profileName, string userName)
        {
            // Written only where the value is missing, so an existing value in the copied profile
            // is left unchanged.
            byte[] controlItem = {1,0,0,0};
            RegistryKey regKey = null;
            try
            {
                using (regKey = otlReg.GetProfileRegistryKey(profileName, false))
                {
                    List<String> subkeynames = new List<String>(regKey.GetSubKeyNames());

                    foreach (string subKeyName in subkeynames)
                    {
                        // The second argument opens the subkey for writing, which the SetValue and
                        // update calls below need.
                        using (RegistryKey regKey1 = regKey.OpenSubKey(subKeyName, true))
                        {
                            var sectionValue = regKey1.GetValue("001f3006");
                            if (null != sectionValue)
                            {
                                var providerDisplayName = OutlookAgentLib.ByteArrayExtensions.ArrayToString((byte[])sectionValue);

                                if (!string.IsNullOrEmpty(providerDisplayName))
                                {
                                    
                                    // Sections are chosen by the text of "001f3006", compared
                                    // culture-sensitively and with case. Only exact matches with
                                    // the two names below are touched.
                                    if (providerDisplayName.CompareTo("Microsoft Exchange Message Store") == 0) //provider
                                    {
                                        var existingControlItem = regKey1.GetValue("00036688");
                                        if (null == existingControlItem)
                                        {
                                            regKey1.SetValue("00036688", controlItem, RegistryValueKind.Binary);
                                        }

                                        OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f3001", m_OnMicrosoftAddress);   // PR_DISPLAY_NAME
                                        OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f6641", m_OnMicrosoftSMTPAddress);
                                    }

                                    if (providerDisplayName.CompareTo("Microsoft Exchange Transport") == 0) //provider
                                    {
                                        OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f6641", m_OnMicrosoftSMTPAddress);
                                    }
                                }
                            }

                            // Checked independently of the branches above, so one subkey can be
                            // updated by both. This is the same marker GatherCriticalEntries uses
                            // to find the mailbox section.
                            sectionValue = regKey1.GetValue("001e6750");
                            if (null != sectionValue && !string.IsNullOrEmpty(m_OnMicrosoftAddress))
                            {
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f3001", m_OnMicrosoftAddress);   // PR_DISPLAY_NAME
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f6607", m_OnMicrosoftAddress);
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f6620", m_OnMicrosoftAddress);
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f663d", m_OnMicrosoftAddress);
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f6641", m_OnMicrosoftSMTPAddress);
                                OutlookAgentLib.RegistryKeyExtensions.UpdateKeyTextType(regKey1, "001f3d16", userName);
                                
                                var imapUserName = OutlookAgentLib.RegistryKeyExtensions.GetKeyText(regKey1, "001f3d1d", true);
                                // A missing or empty value is left as it is. Otherwise the value
                                // is cleared unless it contains "sspi" in any letter case.
                                if (!string.IsNullOrEmpty(imapUserName))
                                {
                                    if (!imapUserName.ToLower().Contains("sspi"))
                                    {
                                        otlReg.SetKeyTextTypeAllowEmpty(regKey1, "001f3d1d", "");
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                OutlookAgentLib.Log.Error($"{OutlookAgentLib.Resource.ExceptionIn} ModifyProfileName {e.Message}");
                // Rethrown so that DoProfileGeneration does not report an unrepaired profile as a
                // success.
                throw;
            }
        }

        /// <summary>
        /// Releases each element in turn through the single-object overload, so null elements are
        /// skipped.
        /// </summary>
        public static void SafeReleaseComObject(IEnumerable<object> objects)
        {
            foreach (var obj in objects)
            {
                SafeReleaseComObject(obj);
            }
        }

        /// <summary>
        /// Releases one runtime-callable wrapper and never throws. A remaining reference count
        /// other than zero is only logged. An exception, such as the one raised for a non-COM
        /// object, is logged and swallowed, so finally blocks can call this freely.
        /// </summary>
        public static void SafeReleaseComObject(object i_obj)
        {
            if (i_obj != null)
            {
                try
                {
                    int refCnt = System.Runtime.InteropServices.Marshal.ReleaseComObject(i_obj);
                    if (refCnt != 0)
                    {
                        OutlookAgentLib.Log.Warning($"SafeReleaseComObject: refn={refCnt}");
                    }
                }
                catch (System.Exception e)
                {
                    OutlookAgentLib.Log.Warning($"Exception in SafeReleaseComObject: {e}");
                }
            }
        }
    }
}
