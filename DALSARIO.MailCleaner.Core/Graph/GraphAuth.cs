using System.IO;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensions.Msal;

namespace DALSARIO.MailCleaner.Core.Graph;

/// <summary>
/// Meldet im Firmen-Tenant mit der App-Registrierung an. Das erste Mal erscheint ein Browser-
/// fenster mit dem Einmal-Login; danach holt <see cref="GetTokenAsync"/> stumm aus dem
/// gecachten Token-Vorrat, falls ein angemeldetes Konto zum gefragten Postfach passt.
/// </summary>
public sealed class GraphAuth
{
    /// <summary>&quot;organizations&quot; = nur Firmenkonten, Microsofts Privatkonten kommen nicht rein.</summary>
    private readonly IPublicClientApplication _app;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private Task? _cacheReady;

    public GraphAuth(GraphSettings settings)
    {
        // Checked before building the client so a missing ID gives a readable message instead of
        // an MSAL error.
        if (string.IsNullOrWhiteSpace(settings.ClientId))
            throw new MailSourceException(
                "Für M365-Konten fehlt die Anwendungs-ID der App-Registrierung " +
                "(Einstellungen → Graph). Anleitung im README.");

        // An empty tenant falls back to "organizations", which accepts only work or school
        // accounts.
        _app = PublicClientApplicationBuilder.Create(settings.ClientId.Trim())
            .WithAuthority(AzureCloudInstance.AzurePublic,
                string.IsNullOrWhiteSpace(settings.Tenant) ? "organizations" : settings.Tenant.Trim())
            .WithRedirectUri("http://localhost")
            .Build();
    }

    /// <summary>Hauptfenster, hinter dem der Anmelde-Dialog erscheint. null = eigenes Fenster.</summary>
    public Func<nint>? ParentWindow { get; set; }

    /// <summary>
    /// Registers the persistent cache once; concurrent first callers share the same task, and a
    /// failed registration stays cached as a failed task.
    /// </summary>
    private Task EnsureCacheAsync() => _cacheReady ??= RegisterCacheAsync();

    private async Task RegisterCacheAsync()
    {
        var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "DALSARIO", "MailCleaner");
        // The cache helper needs the folder to exist before it writes the cache file.
        Directory.CreateDirectory(folder);
        var props = new StorageCreationPropertiesBuilder("msal.cache", folder).Build();
        var helper = await MsalCacheHelper.CreateAsync(props);
        helper.RegisterCache(_app.UserTokenCache);
    }

    /// <summary>
    /// Liefert ein Zugriffs-Token für die Anmeldung. Ist genau dieses Konto schon angemeldet,
    /// kommt das Token ohne Fenster zurück; sonst wird der Login interaktiv geholt und das
    /// angemeldete Konto gegen die Anmeldung geprüft.
    /// </summary>
    public async Task<string> GetTokenAsync(string loginUser, CancellationToken ct)
    {
        await EnsureCacheAsync();
        // Serializes token requests so parallel Graph calls don't each open a login window.
        await _lock.WaitAsync(ct);
        try
        {
            var accounts = await _app.GetAccountsAsync();
            // Several accounts may be cached; only the one matching the requested login is used
            // silently.
            var account = accounts.FirstOrDefault(a =>
                string.Equals(a.Username, loginUser, StringComparison.OrdinalIgnoreCase));

            if (account != null)
            {
                try
                {
                    var silent = await _app.AcquireTokenSilent(GraphAuth.Scopes, account).ExecuteAsync(ct);
                    return silent.AccessToken;
                }
                catch (MsalUiRequiredException)
                {
                    // Token abgelaufen oder Einwilligung nötig → unten interaktiv.
                }
            }

            // SelectAccount shows the account picker even when the hint matches, so the user can
            // choose a different cached login.
            var builder = _app.AcquireTokenInteractive(Scopes)
                .WithLoginHint(loginUser)
                .WithPrompt(Prompt.SelectAccount)
                .WithUseEmbeddedWebView(false);
            if (ParentWindow != null) builder = builder.WithParentActivityOrWindow(ParentWindow());

            var result = await builder.ExecuteAsync(ct);
            // The user can pick any account in the browser, so the result is checked against the
            // expected login; on a mismatch the token is never returned.
            if (!string.Equals(result.Account.Username, loginUser, StringComparison.OrdinalIgnoreCase))
                throw new MailSourceException(
                    $"Angemeldet als {result.Account.Username}, erwartet {loginUser}. " +
                    "Beim Konto „Anmelden als“ anpassen.");
            return result.AccessToken;
        }
        catch (MsalException e)
        {
            // Every MSAL failure, including cancel in the browser, reaches callers as a
            // MailSourceException.
            throw new MailSourceException("Anmeldung an Microsoft 365 fehlgeschlagen: " + e.Message, e);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>Vergisst alle angemeldeten Konten (Einstellungen → Graph → Abmelden).</summary>
    public async Task SignOutAllAsync()
    {
        await EnsureCacheAsync();
        foreach (var a in await _app.GetAccountsAsync()) await _app.RemoveAsync(a);
    }

    /// <summary>
    /// Mail.ReadWrite.Shared is needed to read and move mail in mailboxes other than the user's
    /// own.
    /// </summary>
    public static readonly string[] Scopes =
    {
        "https://graph.microsoft.com/Mail.ReadWrite",
        "https://graph.microsoft.com/Mail.ReadWrite.Shared",
        "https://graph.microsoft.com/User.Read"
    };
}
