/*
 * Registers AccessTokenHandler as a singleton IAccessTokenHandler, so one instance serves all
 * callers, which the stateless handler allows.
 */
using Microsoft.Extensions.DependencyInjection;

namespace ObvaTro.DUA.AccessToken
{
    public static class Extensions
    {
        public static void RegisterDUATokenHandler(this IServiceCollection serviceDescriptors)
        {
            serviceDescriptors.AddSingleton<IAccessTokenHandler,AccessTokenHandler>();
        }
    }
}
