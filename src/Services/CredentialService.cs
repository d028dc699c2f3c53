using Meziantou.Framework.Win32;

namespace Alvofen.App.Services;

/// <summary>
/// Keeps values in the Windows credential store, one generic entry per service and key, named
/// "service/key".
/// </summary>
public static class CredentialService
{
    private static string Target(string service, string key) => service + "/" + key;

    public static void SetPassword(string service, string key, string value)
    {
        CredentialManager.WriteCredential(Target(service, key), key, value, CredentialPersistence.LocalMachine);
    }

    /// <summary>
    /// Null when no entry exists.
    /// </summary>
    public static string? GetPassword(string service, string key)
    {
        return CredentialManager.ReadCredential(Target(service, key))?.Password;
    }

    /// <summary>
    /// Deleting an entry that doesn't exist does nothing.
    /// </summary>
    public static void DeletePassword(string service, string key)
    {
        CredentialManager.TryDeleteCredential(Target(service, key));
    }
}
