using System;

namespace OutlookAgentLib
{
    /// <summary>
    /// Proxy interface to isolate Windows Environment class calls.
    /// </summary>
    public interface IEnvironmentProxy
    {
        /// <summary>
        /// Callers supply the variable name, and the return value follows whatever the
        /// implementation returns for an unset variable.
        /// </summary>
        string GetEnvironmentVariable(string variable);
    }
}
