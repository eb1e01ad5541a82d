// Stand-in for the Microsoft 365 sign-in (MSAL, package Microsoft.Identity.Client), with only the
// members that Graph/GraphAuth.cs calls. No browser, no server: the interactive sign-in signs in as
// the login hint, every sign-in hands out a fresh random access token, and the signed-in accounts
// live in the token cache (kept in a file once MsalCacheHelper.RegisterCache is called).
using System.Security.Cryptography;

namespace Microsoft.Identity.Client;

public enum AzureCloudInstance
{
    AzurePublic
}

public sealed class Prompt
{
    public static readonly Prompt SelectAccount = new();
}

public interface IAccount
{
    string Username { get; }
}

public interface ITokenCache
{
}

public class MsalException : Exception
{
    public MsalException(string message) : base(message) { }
}

public class MsalUiRequiredException : MsalException
{
    public MsalUiRequiredException(string message) : base(message) { }
}

public sealed class AuthenticationResult
{
    internal AuthenticationResult(IAccount account) => Account = account;

    /// <summary>
    /// The token is 64 random hex characters, new for each result, rather than a token issued by
    /// the Microsoft identity platform as MSAL returns.
    /// </summary>
    public string AccessToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public IAccount Account { get; }
}

public sealed class PublicClientApplicationBuilder
{
    /// <summary>
    /// Client id, authority and redirect URI are all ignored here, while MSAL uses them to build
    /// the sign-in request.
    /// </summary>
    public static PublicClientApplicationBuilder Create(string clientId) => new();
    public PublicClientApplicationBuilder WithAuthority(AzureCloudInstance cloud, string tenant) => this;
    public PublicClientApplicationBuilder WithRedirectUri(string redirectUri) => this;
    public IPublicClientApplication Build() => new PublicClientApplication();
}

public interface IPublicClientApplication
{
    ITokenCache UserTokenCache { get; }
    Task<IEnumerable<IAccount>> GetAccountsAsync();
    AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account);
    AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes);
    Task RemoveAsync(IAccount account);
}

internal sealed record Account(string Username) : IAccount;

/// <summary>The signed-in accounts; Changed lets a registered cache file follow every change.</summary>
internal sealed class TokenCache : ITokenCache
{
    public List<string> Usernames { get; } = new();
    public Action? Changed { get; set; }

    public IAccount? Find(string username) =>
        Usernames.Where(u => string.Equals(u, username, StringComparison.OrdinalIgnoreCase))
                 .Select(u => new Account(u)).FirstOrDefault();
}

internal sealed class PublicClientApplication : IPublicClientApplication
{
    private readonly TokenCache _cache = new();

    public ITokenCache UserTokenCache => _cache;

    public Task<IEnumerable<IAccount>> GetAccountsAsync() =>
        Task.FromResult<IEnumerable<IAccount>>(_cache.Usernames.Select(u => new Account(u)).ToList());

    public AcquireTokenSilentParameterBuilder AcquireTokenSilent(IEnumerable<string> scopes, IAccount account) =>
        new(_cache, account);

    public AcquireTokenInteractiveParameterBuilder AcquireTokenInteractive(IEnumerable<string> scopes) =>
        new(_cache);

    public Task RemoveAsync(IAccount account)
    {
        _cache.Usernames.RemoveAll(u => string.Equals(u, account.Username, StringComparison.OrdinalIgnoreCase));
        _cache.Changed?.Invoke();
        return Task.CompletedTask;
    }
}

public sealed class AcquireTokenSilentParameterBuilder
{
    private readonly TokenCache _cache;
    private readonly IAccount _account;

    internal AcquireTokenSilentParameterBuilder(TokenCache cache, IAccount account)
    {
        _cache = cache;
        _account = account;
    }

    public Task<AuthenticationResult> ExecuteAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var account = _cache.Find(_account.Username)
            ?? throw new MsalUiRequiredException(_account.Username + " ist nicht angemeldet.");
        return Task.FromResult(new AuthenticationResult(account));
    }
}

public sealed class AcquireTokenInteractiveParameterBuilder
{
    private readonly TokenCache _cache;
    private string? _loginHint;

    internal AcquireTokenInteractiveParameterBuilder(TokenCache cache) => _cache = cache;

    public AcquireTokenInteractiveParameterBuilder WithLoginHint(string loginHint)
    {
        _loginHint = loginHint;
        return this;
    }

    /// <summary>
    /// These three settings are ignored, as no window ever opens.
    /// </summary>
    public AcquireTokenInteractiveParameterBuilder WithPrompt(Prompt prompt) => this;
    public AcquireTokenInteractiveParameterBuilder WithUseEmbeddedWebView(bool useEmbeddedWebView) => this;
    public AcquireTokenInteractiveParameterBuilder WithParentActivityOrWindow(IntPtr window) => this;

    /// <summary>Signs in as the login hint, without a window.</summary>
    public Task<AuthenticationResult> ExecuteAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Without a login hint this stub throws, where MSAL would open its sign-in window and let
        // the user choose an account.
        if (string.IsNullOrWhiteSpace(_loginHint))
            throw new MsalException("Ohne Anmeldenamen meldet der Stand-in niemanden an.");
        var account = _cache.Find(_loginHint);
        if (account is null)
        {
            _cache.Usernames.Add(_loginHint.Trim());
            _cache.Changed?.Invoke();
            account = new Account(_loginHint.Trim());
        }
        return Task.FromResult(new AuthenticationResult(account));
    }
}
