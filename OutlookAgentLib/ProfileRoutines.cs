using ObvaTro.DUA.AccessToken;
using System;
using System.Collections.Generic;
using System.Linq;

using System.Security.Principal;
using Microsoft.Win32;

using System.Management;
using System.Threading;

namespace OutlookAgentLib
{
    /// <summary>
    /// Copies signatures and cache settings from an earlier mail profile into the profile named in
    /// the program arguments, and checks through HKCU registry values when the new profile is
    /// ready.
    /// </summary>
    public class ProfileRoutines: IProfileRoutines
    {
        private ProgramArguments _progargs;
        internal OutlookVersion m_WorkingVersion;
        internal string m_OnMicrosoftAddress = string.Empty;
        internal string m_OnMicrosoftSMTPAddress = string.Empty;

        public ProgramArguments m_ProgramArguments
        {
            get { return _progargs; }
            set { _progargs = value; }
        }
        public ProfileRoutines( ProgramArguments i_pa )
        {
            m_ProgramArguments = i_pa;
        }

        /// <summary>
        /// Returns Success when there is no previous address and NoProfilesFound when the source profile
        /// name is empty. Otherwise returns the signature result, which is replaced by
        /// PostOutlookLaunchProcessingRequired when the source profile has PST paths. Returns Fail
        /// on any exception.
        /// </summary>
        public ProfileResults TransferSettingsFromOldProfile( string srcProfileName )
        {
            ProfileResults res = ProfileResults.Success;
            if ( string.IsNullOrEmpty( m_ProgramArguments.PreviousAddress ) )
            {
                return res;
            }

            List<string> srcProfilePstPaths = new List<string>();
            OutlookRegistry otlReg = new OutlookRegistry();

            try
            {
                if ( string.IsNullOrEmpty( srcProfileName ) )
                {
                    return res = ProfileResults.NoProfilesFound;
                }

                // Transfer signatures 
                if ( m_ProgramArguments.MigrateSignatures )
                {
                    res = TransferProfileSignatures( otlReg, m_ProgramArguments.PreviousAddress, srcProfileName );
                    if ( res == ProfileResults.Success )
                    {
                        Log.Information( Resource.SignatureSuccess );
                    }
                    else if ( res == ProfileResults.NoProfilesFound )
                    {
                        Log.Information( Resource.SignatureFail );
                    }
                    else
                    {
                        //Not Supported                        
                    }
                }

                Log.Information( "{0} '{1}' {2}", Resource.SearchPreviousProfile, srcProfileName, Resource.ForAttachedPST );
                // The value data from the key we found in FindProfileRegKey is the path of the srcProfile (.pst file); Note there can be more than 1 pst path                
                srcProfilePstPaths = otlReg.FindProfilePSTPaths( srcProfileName );

                // This replaces the signature result, even Success, so the signature result
                // survives only when no PST path is found.
                if ( 0 < srcProfilePstPaths.Count )
                {
                    // Post processing transfer of signatures
                    // The destination key will not contain the Email001Data signature values until after outlook.exe has initialized this profile
                    res = ProfileResults.PostOutlookLaunchProcessingRequired;
                }
                else
                {
                    Log.Information( "{0}: '{1}'", Resource.NoPST, srcProfileName );
                }

                Log.Information( "{0}: '{1}'", Resource.TransferringPreviousSettings, srcProfileName );
                // Cache settings are copied whatever the signature and PST outcome was.
                TransferProfileCacheSetting( otlReg, srcProfileName, m_ProgramArguments.ProfileName );

            }
            catch ( Exception exc )
            {
                Log.Error( "{0} TransferSettingsFromOldProfile: {1}", Resource.ExceptionIn, exc.Message );
                res = ProfileResults.Fail;
            }

            return res;
        }

        /// <summary>
        /// Takes two snapshots of the MSEMS value count, separated by
        /// ProfileReadinessTimeoutSeconds (20 s when that value is absent). Ready only if both
        /// counts are non-zero and equal: 12 then 12 gives true, 12 then 15 gives false, 0 then 0
        /// gives false. Any exception gives false.
        /// </summary>
        public bool IsMSEMSDone( string emailAddress, string profileName )
        {
            bool isDurableRerouteInitComplete = false;
            int valueCount1 = 0;
            int valueCount2 = 0;
            long sleepTime;
            long? configuredSeconds = DuaAppRegistry.GetQwordValue( "ProfileReadinessTimeoutSeconds" );
            sleepTime = configuredSeconds ?? 20;
            try
            { 
                OutlookRegistry otlReg = new OutlookRegistry();
                using ( RegistryKey msemsKey1 = FindMSEMSSection( otlReg, emailAddress, false, profileName ) )
                {
                    if ( null != msemsKey1 )
                    {
                        string[] valueNames = msemsKey1.GetValueNames();
                        if ( null != valueNames )
                        {
                            valueCount1 = valueNames.Count();
                        }
                    }
                }

                // Blocks the calling thread for the whole interval.
                Thread.Sleep( TimeSpan.FromSeconds( sleepTime ) );
                    
                using ( RegistryKey msemsKey2 = FindMSEMSSection( otlReg, emailAddress, false, profileName ) )
                {
                    if ( null != msemsKey2 )
                    {
                        string[] valueNames = msemsKey2.GetValueNames();
                        if ( null != valueNames )
                        {
                            valueCount2 = valueNames.Count();
                        }
                    }
                }
                if ( valueCount1 > 0 && valueCount2 > 0 && valueCount1 == valueCount2 )
                {
                    isDurableRerouteInitComplete = true;
                }                
            }
            catch(Exception e)
            {
                Log.Error(e.ToString());
            }

            return isDurableRerouteInitComplete;
        }

        /// <summary>
        /// Copies the cache setting values (00036601, 00036649, 0003665a) of the old profile to the new profile
        /// </summary>
        /// <param name="otlReg"></param>
        /// <param name="i_OldProfileName"></param>
        /// <param name="i_NewProfileName"></param>
        internal void TransferProfileCacheSetting( OutlookRegistry otlReg, string i_OldProfileName, string i_NewProfileName )
        {
            // Nothing is written when the old profile has no cache values.
            Dictionary<string, byte[]> cacheValues = GetProfileCacheSetting( otlReg, i_OldProfileName );

            if ( 0 < cacheValues.Count )
            {
                SetProfileCacheSetting( otlReg, i_NewProfileName, cacheValues );
            }
        }

        /// <summary>
        /// Takes the first subkey, in enumeration order, that holds 00036601, and copies the other
        /// two values only from that same subkey and only if they exist. Returns an empty
        /// dictionary for an empty name. If an exception occurs after a value was added, the values
        /// gathered so far are returned.
        /// </summary>
        internal Dictionary<string, byte[]> GetProfileCacheSetting( OutlookRegistry otlReg, string i_ProfileName )
        {
            Dictionary<string, byte[]> cacheValues = new Dictionary<string, byte[]>();

            if ( string.IsNullOrEmpty( i_ProfileName ) )
            {
                return cacheValues;
            }
            //This regestry is there only in case os exchange mail box . Hence for O365 mailbox this code does not produce any non-zero result
            try
            {
                using ( RegistryKey profileKey = otlReg.GetProfileRegistryKey( i_ProfileName, false ) )
                {
                    List<string> SubKeyNames = new List<string>( profileKey.GetSubKeyNames() );
                    foreach ( var keyName in SubKeyNames )
                    {
                        using ( RegistryKey anchorMailboxKey = profileKey.OpenSubKey( keyName ) )
                        {
                            var value = anchorMailboxKey.GetValue( "00036601" );
                            if ( value != null )
                            {
                                cacheValues.Add( "00036601", (byte[])value );
                                var val2 = anchorMailboxKey.GetValue( "00036649" );
                                if ( val2 != null )
                                {
                                    cacheValues.Add( "00036649", (byte[])val2 );
                                }
                                var val3 = anchorMailboxKey.GetValue( "0003665a" );
                                if ( val3 != null )
                                {
                                    cacheValues.Add( "0003665a", (byte[])val3 );
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Error( "{0} GetProfileCacheSetting {1}", Resource.ExceptionIn, exc.Message );
            }

            return cacheValues;
        }

        /// <summary>
        /// Writes into the first subkey of the target profile that already holds 00036601. If none
        /// exists, nothing is written and nothing is logged. Existing values are overwritten as
        /// binary.
        /// </summary>
        internal void SetProfileCacheSetting( OutlookRegistry otlReg, string i_ProfileName, Dictionary<string, byte[]> i_CacheValues )
        {
            if ( string.IsNullOrEmpty( i_ProfileName ) || i_CacheValues == null || i_CacheValues.Count == 0 )
            {
                return;
            }

            //Note: This function relies on the destination mailbox registry having already being created by OL upon profile launch 
            string exchangeSubkeyName = string.Empty;

            try
            {
                using ( RegistryKey profileKey = otlReg.GetProfileRegistryKey( i_ProfileName, false ) )
                {
                    List<string> SubKeyNames = new List<string>( profileKey.GetSubKeyNames() );
                    foreach ( var keyName in SubKeyNames )
                    {
                        using ( RegistryKey anchorMailboxKey = profileKey.OpenSubKey( keyName ) )
                        {
                            var value = anchorMailboxKey.GetValue( "00036601" );
                            if ( value != null )
                            {
                                exchangeSubkeyName = keyName;
                                break;
                            }
                        }
                    }

                    if ( !string.IsNullOrEmpty( exchangeSubkeyName ) )
                    {
                        // Reopened writable because the scan above opened the subkeys read-only.
                        using ( RegistryKey msEmsKey = profileKey.OpenSubKey( exchangeSubkeyName, true ) )
                        {
                            foreach ( var cacheValue in i_CacheValues )
                            {
                                msEmsKey.SetValue( cacheValue.Key, cacheValue.Value, RegistryValueKind.Binary );
                            }
                        }
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Error( "{0} SetProfileCacheSetting {1}", Resource.ExceptionIn, exc.Message );
            }
        }
        /// <summary>
        /// Writes the fixed 4-byte value to 00036601 in the first subkey that holds it. A value
        /// shorter than two bytes throws at the comparison and is only logged.
        /// </summary>
        internal void ModifyProfileCacheSetting( OutlookRegistry otlReg, string profileName )
        {
            //Note: This function relies on the destination mailbox registry having already being created by OL upon profile launch 
            string exchangeSubkeyName = string.Empty;

            byte[] moveToValue = new byte[] { 0x84, 0x19, 00, 00 };
            byte[] currentValue = null;

            try
            {
                using ( RegistryKey profileKey = otlReg.GetProfileRegistryKey( profileName, false ) )
                {
                    List<string> SubKeyNames = new List<string>( profileKey.GetSubKeyNames() );
                    foreach ( var keyName in SubKeyNames )
                    {
                        using ( RegistryKey anchorMailboxKey = profileKey.OpenSubKey( keyName ) )
                        {
                            var value = anchorMailboxKey.GetValue( "00036601" );
                            if ( value != null )
                            {
                                currentValue = (byte[])value;
                                exchangeSubkeyName = keyName;
                                break;
                            }
                        }
                    }

                    if ( !string.IsNullOrEmpty( exchangeSubkeyName ) && currentValue != null )
                    {
                        // Writes when byte 0 or byte 1 differs; a value that matches in both is
                        // left unchanged.
                        if ( currentValue[ 0 ] != moveToValue[ 0 ] || currentValue[ 1 ] != moveToValue[ 1 ] )
                        {
                            using ( RegistryKey msEmsKey = profileKey.OpenSubKey( exchangeSubkeyName, true ) )
                            {
                                msEmsKey.SetValue( "00036601", moveToValue, RegistryValueKind.Binary );
                            }
                        }
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Error( exc, Resource.ExceptionDisabling );
            }
        }

        /// <summary>
        /// Returns Success, not NoProfilesFound, when there is no previous address or source profile.
        /// Otherwise returns the same results as TransferProfileSignatures.
        /// </summary>
        public ProfileResults PostProcessProfileSignatures( string srcProfileName )
        {
            if ( string.IsNullOrEmpty( m_ProgramArguments.PreviousAddress ) )
            {
                return ProfileResults.Success;
            }
            OutlookRegistry otlReg = new OutlookRegistry();
            if ( string.IsNullOrEmpty( srcProfileName ) )
            {
                return ProfileResults.Success;
            }

            return TransferProfileSignatures( otlReg, m_ProgramArguments.PreviousAddress, srcProfileName );
        }

        /// <summary>
        /// Transfer profile signature from the old profile (found via existing emailAddress via MSEMS service at: 
        /// HKCU\Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\OldProfile\9375CFF0413111d3B88A00104B2A6676 
        /// to the new profile, specified in input from the -address param
        /// </summary>
        /// <param name="otlReg"></param>
        /// <param name="previousEmailAddress"></param>
        /// <param name="previousProfileName"></param>
        /// <returns></returns>
        public ProfileResults TransferProfileSignatures( OutlookRegistry otlReg, string previousEmailAddress = "", string previousProfileName = "" )
        {
            // Returns NoProfilesFound when both old signatures are blank, including when the old MSEMS
            // section is not found. Returns PostOutlookLaunchProcessingRequired when the
            // new profile's section is missing, and Success after writing. An exception before the
            // old values are read gives Fail; a later one gives
            // PostOutlookLaunchProcessingRequired.
            Log.Verbose( "Starting TransferProfileSignatures" );

            //Note: This routine assumes the destination account is already configured within the registry (e.g. after OL has been run at least once, or via when PrimaryProvisioningAgent is used)
            ProfileResults retVal = ProfileResults.Fail;
            Signature newSig = null;
            Signature replySig = null;

            try
            {
                bool bWritable = false;
                using ( RegistryKey searchKey = FindMSEMSSection( otlReg, previousEmailAddress, bWritable, previousProfileName ) )
                {
                    if ( null != searchKey )
                    {
                        RegistryHoldValue val = SearchOpenKeyForStringValue( searchKey, "New Signature" );
                        newSig = new Signature { SigType = SignatureType.NewMail, Name = val.Name, RegItemType = val.RegItemType, Value = val.Value };

                        val = SearchOpenKeyForStringValue( searchKey, "Reply-Forward Signature" );
                        replySig = new Signature { SigType = SignatureType.ReplyMail, Name = val.Name, RegItemType = val.RegItemType, Value = val.Value };
                    }
                }

                retVal = ProfileResults.PostOutlookLaunchProcessingRequired;
                // Continues when at least one of the two signatures has non-whitespace text.
                if ( !( ( null != newSig && !string.IsNullOrWhiteSpace( newSig.Value ) ) || ( null != replySig && !string.IsNullOrWhiteSpace( replySig.Value ) ) ) )
                {
                    Log.Verbose( "Signatures update is not required. New message signature: '" + ( newSig?.Value ) + "'. Reply signature: '" + ( replySig?.Value ) + "'" );
                    return retVal = ProfileResults.NoProfilesFound; // Nothing to do, signatures are empty
                }

                bWritable = true;
                using ( RegistryKey msEmsKey = FindMSEMSSection( otlReg, m_ProgramArguments.Address, bWritable, m_ProgramArguments.ProfileName ) )
                {
                    if ( null == msEmsKey )
                    {
                        Log.Verbose( "TransferProfileSignatures exits: post processing required" );
                        return retVal = ProfileResults.PostOutlookLaunchProcessingRequired; // Nothing to do, key does not exist
                    }

                    // Each signature is passed on whenever the old section was found, even if its
                    // own value is blank; only both being blank stops earlier.
                    if ( null != newSig )
                    {
                        Log.Information( "Updating registry entry for 'New message signature'" );
                        msEmsKey.UpdateKeyTextType( newSig.Name, newSig.Value, newSig.RegItemType );
                    }

                    if ( null != replySig )
                    {
                        Log.Information( "Updating registry entry for 'Reply signature'" );
                        msEmsKey.UpdateKeyTextType( replySig.Name, replySig.Value, replySig.RegItemType );
                    }
                }
                retVal = ProfileResults.Success;
            }
            catch ( Exception exc )
            {
                Log.Information( "{0} SignaturesForProfile: {1}", Resource.ExceptionIn, exc.Message );
            }

            return retVal;
        }
        /// <summary>
        /// Object locates the MSEMS registry section, given an optional email address
        /// If emailaddress is present, will also validate against the "Account Name" registry key
        /// The "Account Name" must equal the emailAddress parameter or "Microsoft Exchange" (case-insensitive)
        /// If emailaddress is absent, the address from the program arguments is used
        /// </summary>
        /// <param name="otlReg"></param>
        /// <param name="emailAddress"></param>
        /// <param name="bWritable"></param>
        /// <param name="i_OverrideProfileName"></param>
        /// <returns></returns>
        public RegistryKey FindMSEMSSection( OutlookRegistry otlReg, string emailAddress = "", bool bWritable = false, string i_OverrideProfileName = "" )
        {
            // Returns an open key that the caller must dispose, or null. A blank address falls
            // back to the address in the program arguments.
            RegistryKey msemsKey = null;
            if ( null == otlReg )
            {
                return msemsKey;
            }
            try
            {
                string path = otlReg.GetProfileRegistryPath( i_OverrideProfileName );
                if ( string.IsNullOrWhiteSpace( path ) )
                {
                    return msemsKey;
                }
                // Appends the section name with exactly one backslash, whether or not the path
                // already ends in one.
                if ( !path.EndsWith( "\\" ) )
                {
                    path += "\\" + Constants.ProfileAccountSection;
                }
                else
                {
                    path += Constants.ProfileAccountSection;
                }

                if ( string.IsNullOrWhiteSpace( emailAddress ) )
                {
                    emailAddress = m_ProgramArguments.Address;
                }

                // The parent is opened with the same writability as the result, so a writable
                // lookup also needs write access to the parent.
                using ( RegistryKey outlookPath = Registry.CurrentUser.OpenSubKey( path, bWritable ) )
                {
                    if ( null != outlookPath )
                    {
                        var subKeys = new List<string>( outlookPath.GetSubKeyNames() );
                        foreach ( var sk in subKeys )
                        {
                            RegistryHoldValue serviceName = SearchSubKeyForStringValue( outlookPath, sk, "Service Name" );
                            RegistryHoldValue accountName = SearchSubKeyForStringValue( outlookPath, sk, "Account Name" );

                             // "Service Name" must equal "MSEMS" exactly, case included, while
                             // "Account Name" is compared ignoring case against the address or
                             // "Microsoft Exchange". The first subkey that matches wins.
                             if ( serviceName.Value.CompareTo( "MSEMS" ) == 0 )
                            {
                                if ( accountName.Value.ToLower().CompareTo( emailAddress.ToLower() ) == 0 || accountName.Value.ToLower().CompareTo( "microsoft exchange" ) == 0 )
                                {
                                    if ( !path.EndsWith( "\\" ) )
                                    {
                                        path = path + "\\" + sk;
                                    }
                                    else
                                    {
                                        path += sk;
                                    }
                                    // Opened by full path, separately from outlookPath, so the
                                    // returned key stays valid after the using block disposes the
                                    // parent.
                                    return msemsKey = Registry.CurrentUser.OpenSubKey( path, bWritable );
                                }
                            }
                        }
                    }
                }
            }
            catch ( Exception exc )
            {
                Log.Information( "{0} FindMSEMSSection: {1}", Resource.ExceptionIn, exc.Message );
            }
            return msemsKey;
        }

        /// <summary>
        /// Iterate over the given rootkey subkeys looking for a value match
        /// </summary>
        /// <param name="rootKey"></param>
        /// <param name="i_keyName"></param>
        /// <param name="i_valueName"></param>
        /// <returns></returns>
        public RegistryHoldValue SearchSubKeyForStringValue( RegistryKey rootKey, string i_keyName, string i_valueName )
        {
            // Name is always set. RegItemType and Value are set only when the value exists; binary
            // data passes through ArrayToString and other kinds leave Value unset. A null root or
            // a missing subkey returns only the Name.
            RegistryHoldValue oRet = new RegistryHoldValue { Name = i_valueName };

            if ( rootKey == null )
            {
                return oRet;
            }

            using ( RegistryKey akey = rootKey.OpenSubKey( i_keyName ) )
            {
                if ( akey == null )
                {
                    return oRet;
                }

                object value = akey.GetValue( i_valueName );
                if ( value != null )
                {
                    oRet.RegItemType = akey.GetValueKind( i_valueName );
                    if ( oRet.RegItemType == RegistryValueKind.Binary )
                    {
                        oRet.Value = ( (byte[])value ).ArrayToString();
                    }
                    else if ( oRet.RegItemType == RegistryValueKind.String )
                    {
                        oRet.Value = (string)value;
                    }
                    else
                    {
                        // No other types supported
                    }
                }
            }

            return oRet;
        }

        /// <summary>
        /// Search the given key for value match and return itenum regarding the registry type found
        /// </summary>
        /// <param name="searchKey"></param>
        /// <param name="i_valueName"></param>
        /// <returns></returns>
        public RegistryHoldValue SearchOpenKeyForStringValue( RegistryKey searchKey, string i_valueName )
        {
            // Same rules as SearchSubKeyForStringValue, but it reads directly from a key that is
            // already open.
            RegistryHoldValue oRet = new RegistryHoldValue { Name = i_valueName };

            if ( searchKey == null )
            {
                return oRet;
            }

            object value = searchKey.GetValue( i_valueName );
            if ( value != null )
            {
                oRet.RegItemType = searchKey.GetValueKind( i_valueName );
                if ( oRet.RegItemType == RegistryValueKind.Binary )
                {
                    oRet.Value = ( (byte[])value ).ArrayToString();
                }
                else if ( oRet.RegItemType == RegistryValueKind.String )
                {
                    oRet.Value = (string)value;
                }
                else
                {
                    // No other types supported
                }
            }

            return oRet;
        }
    }
}
