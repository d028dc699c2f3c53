/*
 * Logs in against a server and stores the returned token, API keys and profile fields in the
 * credential store under one service name. GetProfile reads those entries back as a UserProfile
 * and treats an empty auth_token as logged out. Logout deletes every stored entry except the
 * domain.
 */
using Alvofen.App.Models;

namespace Alvofen.App.Services.Api;

public static class AuthService
{
    public static string NormalizeDomain(string domain)
    {
        domain = (domain ?? "").Trim();
        if (domain.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            domain = domain["http://".Length..];
        }
        if (domain.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            domain = domain["https://".Length..];
        }
        return domain.Trim('/');
    }

    /// <summary>
    /// Used only by Logout, so every key that Save writes must be listed here or its value survives
    /// logout.
    /// </summary>
    private static readonly string[] Keys =
    {
        "domain", "auth_token", "api_key", "api_secret",
        "full_name", "user", "mobile_no", "wa_number", "wa_display_name",
    };

    public static async Task<System.Text.Json.JsonElement> LoginAsync(string domain, string usr, string pwd)
    {
        domain = NormalizeDomain(domain);
        // ApiClient resolves the host from this setting on every request, so it
        // must be persisted BEFORE the login call—not only after it returns.
        CredentialService.SetPassword("WhatsDocs Archive", "domain", domain);
        var data = await ApiClient.PostAsync(
            "/api/method/frappe_whatsapp.login.app_login",
            new { usr, pwd });
        Save(data, domain);
        return data;
    }

    private static void Save(System.Text.Json.JsonElement data, string domain)
    {
        // A missing key_details or whatsapp_details becomes a default JsonElement, on which
        // GetStringOrEmpty returns "". Absent sections are therefore stored as empty strings
        // instead of failing. The user is the first element of user_details, or default if that
        // array is empty or missing.
        var key  = data.GetPropertyOrNull("key_details") ?? default;
        var user = data.GetPropertyOrNull("user_details").EnumerateArrayOrEmpty().FirstOrDefault();
        var wa   = data.GetPropertyOrNull("whatsapp_details") ?? default;

        // Written again with the same normalized value, so the stored domain matches the one the
        // successful login used.
        CredentialService.SetPassword("WhatsDocs Archive", "domain", domain);
        CredentialService.SetPassword("WhatsDocs Archive", "auth_token", key.GetStringOrEmpty("auth_token"));
        CredentialService.SetPassword("WhatsDocs Archive", "api_key", key.GetStringOrEmpty("api_key"));
        CredentialService.SetPassword("WhatsDocs Archive", "api_secret", key.GetStringOrEmpty("api_secret"));
        CredentialService.SetPassword("WhatsDocs Archive", "full_name", data.GetStringOrEmpty("full_name"));
        CredentialService.SetPassword("WhatsDocs Archive", "user", user.GetStringOrEmpty("name"));
        CredentialService.SetPassword("WhatsDocs Archive", "mobile_no", user.GetStringOrEmpty("mobile_no"));
        CredentialService.SetPassword("WhatsDocs Archive", "wa_number", wa.GetStringOrEmpty("whatsapp_number"));
        CredentialService.SetPassword("WhatsDocs Archive", "wa_display_name", wa.GetStringOrEmpty("whatsapp_display_name"));
    }

    public static UserProfile? GetProfile()
    {
        // A missing credential reads as "", so the profile never holds nulls.
        string Get(string key) => CredentialService.GetPassword("WhatsDocs Archive", key) ?? "";

        var token = Get("auth_token");
        // No token means no profile, even if the other entries are still stored.
        if (string.IsNullOrEmpty(token)) return null;

        return new UserProfile(
            Domain: Get("domain"),
            AuthToken: token,
            ApiKey: Get("api_key"),
            ApiSecret: Get("api_secret"),
            FullName: Get("full_name"),
            User: Get("user"),
            MobileNo: Get("mobile_no"),
            WaNumber: Get("wa_number"),
            WaDisplayName: Get("wa_display_name"));
    }

    public static void Logout()
    {
        foreach (var key in Keys)
        {
            // 'domain' stays so login can pre-fill it
            if (key == "domain") continue;
            CredentialService.DeletePassword("WhatsDocs Archive", key);
        }
    }
}
