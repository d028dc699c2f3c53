/*
 * Checks sign-in, sign-out and error handling against the shared in-process server. The session
 * lives in one process-wide store, so each test sets up the state it needs by signing in or out. A
 * test that ends signed out or with a failed login signs in again before it finishes.
 */
using System.Net.Http;
using Alvofen.App.Services;
using Alvofen.App.Services.Api;
using Xunit;

namespace Alvofen.App.Tests;

[Collection("archive server")]
public sealed class SignInTests(ArchiveServerFixture server)
{
    [Fact]
    public async Task Sign_in_saves_the_profile_and_later_calls_carry_the_token()
    {
        await server.SignInAsync();

        var profile = AuthService.GetProfile();
        Assert.NotNull(profile);
        Assert.Equal(server.Domain, profile.Domain);
        Assert.Equal("Demo User", profile.FullName);
        Assert.Equal("demo@example.com", profile.User);
        Assert.Equal("Demo Office", profile.WaDisplayName);
        // The saved token is one the server issued, and the next call succeeds only because it
        // sends that token.
        Assert.True(server.Store.Tokens.ContainsKey(profile.AuthToken));
        Assert.Equal(3, (await DocumentStatusService.GetAllDocumentStatusesAsync()).Count);
    }

    [Fact]
    public async Task A_wrong_password_gives_the_servers_401_and_leaves_no_profile()
    {
        // Signing out first makes sure that a profile left by an earlier test cannot satisfy the
        // null check below.
        AuthService.Logout();

        var error = await Assert.ThrowsAsync<ApiException>(
            () => AuthService.LoginAsync("http://" + server.Domain + "/", "demo@example.com", "wrong"));

        Assert.Equal(401, error.StatusCode);
        Assert.Equal("Invalid login credentials", error.ServerMessage);
        Assert.Null(AuthService.GetProfile());
        // The domain is kept even though the login failed.
        Assert.Equal(server.Domain, CredentialService.GetPassword("WhatsDocs Archive", "domain"));
    }

    [Fact]
    public async Task Sign_out_keeps_only_the_domain_and_sign_in_works_again()
    {
        await server.SignInAsync();

        AuthService.Logout();

        Assert.Null(AuthService.GetProfile());
        Assert.Null(CredentialService.GetPassword("WhatsDocs Archive", "full_name"));
        Assert.Equal(server.Domain, CredentialService.GetPassword("WhatsDocs Archive", "domain"));
        // Once the token is cleared, API calls get the server's 401.
        var error = await Assert.ThrowsAsync<ApiException>(() => DocumentStatusService.GetAllDocumentStatusesAsync());
        Assert.Equal(401, error.StatusCode);

        await server.SignInAsync();
        Assert.NotNull(AuthService.GetProfile());
    }

    [Fact]
    public async Task An_unreachable_server_surfaces_as_a_connection_error()
    {
        // Port 9 (discard) has no listener here, so the connection is refused.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => AuthService.LoginAsync("localhost:9", "demo@example.com", "demo1234"));
        // Signs in again so that later tests start with a session.
        await server.SignInAsync();
    }
}
