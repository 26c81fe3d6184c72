/*
 * Collects the result of a PowerShell script run as named string properties plus a result code,
 * log text, a scripting-enabled flag and two path strings, and converts to an OperationResult.
 */
using System.Collections.Generic;

namespace OutlookAgentLib.PSHelpers
{
    public class PSOutput
    {
        public PSOutput( ) {
            Properties = new Dictionary<string, string>( );
        }

        public Dictionary<string, string> Properties { get; private set; }
        string scriptFilePath;
        public string ScriptFilePath { get => scriptFilePath; set => scriptFilePath = value; }

        public string Log { get; set; }
        public int ResultCode { get; set; }
        /// <summary>
        /// Starts true, so a run that never sets it counts as scripting enabled.
        /// </summary>
        public bool IsPSScriptingEnabled { get; set; } = true;
        string logUploadUrl;
        public string LogUploadUrl { get => logUploadUrl; set => logUploadUrl = value; }

        /// <summary>
        /// Setting a name that already exists replaces its value, so the last write wins.
        /// </summary>
        public void SetProperty(string name, string value)
        {
            if (Properties.ContainsKey( name ))
            {
                Properties[name] = value;
            }
            else
            {
                Properties.Add( name, value );
            }
        }

        public static explicit operator OperationResult(PSOutput ps)
        {
            // A null output makes ps?.ResultCode null, which is not 0, so it becomes a failure
            // with a null log; 0 gives success carrying Properties.
            if (ps?.ResultCode != 0)
            {
                // fail
                return OperationResult.Failure( ps?.Log );
            }
            else
            {
                // success
                return OperationResult.Success( ps.Properties );
            }
        }
    } // end class
} // end namespace
