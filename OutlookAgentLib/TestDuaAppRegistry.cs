using ObvaTro.DUA.AccessToken;
using System;

namespace OutlookAgentLib
{
    public class TestDuaAppRegistry : IDuaAppRegistry
    {
        /// <summary>
        /// Throws on any call, so tests that use this class must not delete values.
        /// </summary>
        public void DeleteValue(string name)
        {
            throw new NotImplementedException();
        }

        public string GetStringValue(string name)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns a new, default-built token on each call.
        /// </summary>
        public DuaAccessToken ReadSecuredAccessToken()
        {
            return new DuaAccessToken();
        }

        public void SetBinaryValue(string name, byte[] value)
        {
            throw new NotImplementedException();
        }

        public void SetStringValue(string name, string value)
        {
            throw new NotImplementedException();
        }
    }
}
