// Stand-in for the NuGet package Meziantou.Framework.Win32.CredentialManager, for machines without
// the Windows credential store: only the members CredentialService calls, kept in memory for the
// life of the process. The test project compiles this file in place of the package.
using System.Collections.Concurrent;

namespace Meziantou.Framework.Win32;

public enum CredentialPersistence
{
    LocalMachine,
}

public sealed class Credential(string applicationName, string userName, string password)
{
    public string ApplicationName { get; } = applicationName;
    public string UserName { get; } = userName;
    public string Password { get; } = password;
}

public static class CredentialManager
{
    private static readonly ConcurrentDictionary<string, Credential> Store = new(StringComparer.OrdinalIgnoreCase);

    public static void WriteCredential(string applicationName, string userName, string secret, CredentialPersistence persistence)
    {
        Store[applicationName] = new Credential(applicationName, userName, secret);
    }

    public static Credential? ReadCredential(string applicationName)
    {
        return Store.TryGetValue(applicationName, out var credential) ? credential : null;
    }

    public static bool TryDeleteCredential(string applicationName)
    {
        return Store.TryRemove(applicationName, out _);
    }
}
