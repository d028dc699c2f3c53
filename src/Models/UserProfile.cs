namespace Alvofen.App.Models;

/// <summary>
/// The signed-in session as AuthService keeps it in the credential store.
/// </summary>
public sealed record UserProfile(
    string Domain,
    string AuthToken,
    string ApiKey,
    string ApiSecret,
    string FullName,
    string User,
    string MobileNo,
    string WaNumber,
    string WaDisplayName);
