// Stands in for the WinRT web account manager: Windows.Security.Authentication.Web.Core
// (WebAuthenticationCoreManager, FindAllAccountsResult, FindAllWebAccountsStatus,
// WebProviderError) and Windows.Security.Credentials (WebAccount, WebAccountProvider).
// This machine has no web account manager, so it holds no accounts: a lookup succeeds and
// finds none. The IAsyncOperation/IAsyncAction results are plain Tasks, which the callers
// await with GetAwaiter().GetResult().
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Security.Credentials;

namespace Windows.Security.Credentials
{
    public sealed class WebAccountProvider
    {
        internal WebAccountProvider(string id, string authority)
        {
            Id = id;
            Authority = authority;
        }

        public string Id { get; }
        public string Authority { get; }
    }

    public sealed class WebAccount
    {
        internal WebAccount(WebAccountProvider provider, string userName)
        {
            WebAccountProvider = provider;
            UserName = userName;
        }

        public WebAccountProvider WebAccountProvider { get; }
        public string UserName { get; }

        /// <summary>No account store is kept here, so there is nothing to remove.</summary>
        public Task SignOutAsync(string clientId)
        {
            if (clientId == null) throw new ArgumentNullException(nameof(clientId));
            return Task.FromResult(0);
        }
    }
}

namespace Windows.Security.Authentication.Web.Core
{
    public enum FindAllWebAccountsStatus
    {
        Success = 0,
        NotAllowedByProvider = 1,
        NotSupportedByProvider = 2,
        ProviderError = 3,
    }

    public sealed class WebProviderError
    {
        public WebProviderError(uint errorCode, string errorMessage)
        {
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public uint ErrorCode { get; }
        public string ErrorMessage { get; }
    }

    public sealed class FindAllAccountsResult
    {
        internal FindAllAccountsResult(FindAllWebAccountsStatus status, IReadOnlyList<WebAccount> accounts, WebProviderError providerError)
        {
            Status = status;
            Accounts = accounts;
            ProviderError = providerError;
        }

        public FindAllWebAccountsStatus Status { get; }
        public IReadOnlyList<WebAccount> Accounts { get; }
        public WebProviderError ProviderError { get; }
    }

    public static class WebAuthenticationCoreManager
    {
        public static Task<WebAccountProvider> FindAccountProviderAsync(string webAccountProviderId, string authority)
        {
            if (webAccountProviderId == null) throw new ArgumentNullException(nameof(webAccountProviderId));
            return Task.FromResult(new WebAccountProvider(webAccountProviderId, authority));
        }

        /// <summary>No account is registered on this machine for any provider or client.</summary>
        public static Task<FindAllAccountsResult> FindAllAccountsAsync(WebAccountProvider provider, string clientId)
        {
            if (provider == null) throw new ArgumentNullException(nameof(provider));
            if (clientId == null) throw new ArgumentNullException(nameof(clientId));
            var none = new List<WebAccount>().AsReadOnly();
            return Task.FromResult(new FindAllAccountsResult(FindAllWebAccountsStatus.Success, none, new WebProviderError(0, string.Empty)));
        }
    }
}
