/*
 * Runs a PowerShell script from a fixed folder under the common application data directory and
 * turns its key/value output into a DsregStatus. Each "yes" or "no" value becomes true or false,
 * and each known key picks the matching property. Along with the status it returns whether
 * PowerShell scripting was reported as enabled. A null in either part of the result means that
 * step did not complete.
 */
#region

using System;
using System.IO;

#endregion

namespace OutlookAgentLib.PSHelpers
{
    public class GetDSRegStatus
    {
        #region Helper Methods

        /// <summary>
        /// When the script folder or file is missing, or the run throws, the method logs and
        /// returns nulls rather than throwing.
        /// </summary>
        public static (DsregStatus status, bool? isPSScriptingEnabled) GetStatus( )
        {
            DsregStatus status = null;
            bool? isPSScriptingEnabled=null;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath( Environment.SpecialFolder.CommonApplicationData ),"ExampleVendor","DUA");
                if (false == Directory.Exists(path))
                {
                    Log.Error( "Script directory '{0}' does not exist", path );
                    return (status: status, isPSScriptingEnabled: isPSScriptingEnabled);
                }
                path = Path.Combine( path, "DetectDomainJoined.ps1" );
                if (false == File.Exists( path ))
                {
                    Log.Error( "Unable to find DetectDomainJoined PowerShell script" );
                    return (status: status, isPSScriptingEnabled: isPSScriptingEnabled);
                }

                var scriptRoutine = new ScriptRoutines( );
                // The run is given a two-minute timeout and null for its last argument.
                var psoutput = scriptRoutine.RunPowerShellScriptPSDirect( path, TimeSpan.FromMinutes( 2 ), null );
                // A null output or a non-zero result code leaves status null, but the scripting
                // flag below is still copied from the output when there is one.
                if(psoutput?.ResultCode == 0)
                {
                    status = new DsregStatus( );

                    foreach (var property in psoutput.Properties)
                    {
                        bool? outputValue = null;
                        // Values are trimmed and lower-cased before matching, so " Yes " becomes
                        // true; anything else, such as "unknown", leaves the flag null.
                        switch (property.Value.Trim( ).ToLowerInvariant( ))
                        {
                            case "yes":
                                outputValue = true;
                                break;
                            case "no":
                                outputValue = false;
                                break;
                            default:
                                Log.Warning( "Unexpected value for '" + property.Key + "' : '" + property.Value + "'" );
                                break;
                        }

                        // Keys are matched exactly, including case, so "azureadjoined" falls to
                        // the default branch, and its value is dropped.
                        switch (property.Key)
                        {
                            case "AzureAdJoined":
                                status.AzureAdJoined = outputValue;
                                break;
                            case "DomainJoined":
                                status.DomainJoined = outputValue;
                                break;
                            case "EnterpriseJoined":
                                status.EnterpriseJoined = outputValue;
                                break;
                            case "WorkplaceJoined":
                                status.WorkplaceJoined = outputValue;
                                break;
                            case "IsDeviceJoined":
                                status.IsDeviceJoined = outputValue;
                                break;
                            case "IsUserAzureAD":
                                status.IsUserAzureAD = outputValue;
                                break;
                            // Properties the script never emits keep their null default.
                            default:
                                Log.Warning( "Unexpected key '" + property.Key + "' in 'GetStatus'" );
                                break;
                        }
                    }
                }
                // If an exception is raised inside the loop, this line is skipped, and the caller
                // gets the partly filled status with a null flag.
                isPSScriptingEnabled = psoutput?.IsPSScriptingEnabled;
            }
            catch (Exception ex)
            {
                Log.Error( ex, "Error processing domain information in GetDSRegStatus.GetStatus()" );
            }

            return (status: status, isPSScriptingEnabled: isPSScriptingEnabled);
        }

        #endregion
    } // end class
} // end namespace
