using Alvofen.App.Services.Api;
using ArchiveServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

// The app keeps its session in one process-wide store, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Alvofen.App.Tests;

/// <summary>
/// Starts the archive server stand-in in this process on a free loopback port, and points the
/// app's folders at a temporary directory.
/// </summary>
public sealed class ArchiveServerFixture : IAsyncLifetime
{
    public WebApplication Server { get; private set; } = null!;
    public ArchiveStore Store => Server.Services.GetRequiredService<ArchiveStore>();
    public string Domain { get; private set; } = "";

    public async Task InitializeAsync()
    {
        var home = NewTempDir();
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", home);
        Server = ArchiveServerApp.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        await Server.StartAsync();
        Domain = new Uri(Server.Urls.First()).Authority;
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        Directory.Delete(TempRoot, recursive: true);
    }

    public Task SignInAsync() => AuthService.LoginAsync(Domain, "demo@example.com", "demo1234");

    private static readonly string TempRoot = Path.Combine(Path.GetTempPath(), "alvofen-tests-" + Guid.NewGuid().ToString("N")[..8]);

    public static string NewTempDir()
    {
        var dir = Path.Combine(TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// A fresh "WhatsDocs Archive" folder, so plan and settings files of other tests don't show.
    /// </summary>
    public static void UseNewAppDataDir() => Environment.SetEnvironmentVariable("LOCALAPPDATA", NewTempDir());
}

[CollectionDefinition("archive server")]
public sealed class ArchiveServerCollection : ICollectionFixture<ArchiveServerFixture>;
