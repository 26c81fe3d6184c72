/*
 * Passes environment-variable lookups through IEnvironmentProxy so callers can read variables
 * through an interface.
 */
namespace OutlookAgentLib
{
    using System;

    /// <include file="EnvironmentProxy.doc.xml" path='docs/member[@name="EnvironmentProxy"]/EnvironmentProxy/*' />
    public class EnvironmentProxy : IEnvironmentProxy
    {
        /// <include file="EnvironmentProxy.doc.xml" path='docs/member[@name="EnvironmentProxy.GetEnvironmentVariable"]/GetEnvironmentVariable/*' />
        /// <exclude />
        public string GetEnvironmentVariable(string variable)
        {
            // Returns null when the variable is not set.
            return Environment.GetEnvironmentVariable(variable);
        }
    }
}
