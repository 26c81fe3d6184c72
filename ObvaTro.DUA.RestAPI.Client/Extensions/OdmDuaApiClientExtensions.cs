/*
 * Registers OdmDuaApiClient as scoped and binds the caller's options delegate, which the client's
 * IOptions constructor reads. A null delegate throws ArgumentNullException, but only after the
 * scoped registration has already been added.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace ObvaTro.DUA.RestAPI.Client.Extensions
{
    public static class OdmDuaApiClientExtensions
    {
        public static void RegisterOdmDuaApiClient(
            this IServiceCollection serviceDescriptors,
            Action<OdmDuaApiClientOptions> options)
        {
            serviceDescriptors.AddScoped<OdmDuaApiClient>();

            if (options == null)
            {
                throw new ArgumentNullException(nameof(options), "Please provide options for OdmDuaApiClient.");
            }

            serviceDescriptors.Configure(options);
        }
    }
}
