// Stand-in for the MSAL token cache helper (package Microsoft.Identity.Client.Extensions.Msal), with
// only the members that Graph/GraphAuth.cs calls: the signed-in accounts of a registered cache are
// kept in the named file, one user name a line, so a later run signs in silently.
using Microsoft.Identity.Client;

namespace Microsoft.Identity.Client.Extensions.Msal;

public sealed class StorageCreationProperties
{
    internal StorageCreationProperties(string path) => CacheFilePath = path;

    public string CacheFilePath { get; }
}

public sealed class StorageCreationPropertiesBuilder
{
    private readonly string _path;

    public StorageCreationPropertiesBuilder(string cacheFileName, string cacheDirectory) =>
        _path = Path.Combine(cacheDirectory, cacheFileName);

    public StorageCreationProperties Build() => new(_path);
}

public sealed class MsalCacheHelper
{
    private readonly string _path;

    private MsalCacheHelper(string path) => _path = path;

    public static Task<MsalCacheHelper> CreateAsync(StorageCreationProperties properties) =>
        Task.FromResult(new MsalCacheHelper(properties.CacheFilePath));

    public void RegisterCache(ITokenCache tokenCache)
    {
        var cache = (TokenCache)tokenCache;
        if (File.Exists(_path))
            cache.Usernames.AddRange(File.ReadAllLines(_path).Where(line => line.Length > 0));
        cache.Changed = () => File.WriteAllLines(_path, cache.Usernames);
    }
}
