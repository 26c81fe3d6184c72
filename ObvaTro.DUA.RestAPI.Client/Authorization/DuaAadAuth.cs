/*
 * Fixes the authority to the Microsoft login endpoint for the given tenant and requests the
 * default scope of the client's own application ID URI.
 */
namespace ObvaTro.DUA.RestAPI.Client.Authorization
{
    public class DuaAadAuth : AadAuth
    {
        public DuaAadAuth(string clientId, string clientSecret, string tenantIdName) 
            : base(
                  clientId, 
                  clientSecret, 
                  "https://login.microsoftonline.com/" + tenantIdName,
                  "api://" + clientId + "/.default"
                  )
        {
        }
    }
}
