using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Alvofen.App.Services;
using Alvofen.App.Services.Api;

namespace Alvofen.App.Views;

/// <summary>
/// Sign-in window shown when the user is not yet logged in.
/// </summary>
public partial class LoginWindow : Window
{
    private bool _passwordVisible;

    public event Action? LoginSucceeded;

    public LoginWindow()
    {
        InitializeComponent();

        // Prefill the domain if one was saved before.
        var savedDomain = CredentialService.GetPassword("WhatsDocs Archive", "domain");
        // With no saved domain, the box starts with a default domain instead of being empty.
        DomainInput.Text = string.IsNullOrEmpty(savedDomain) ? "portal.example" : savedDomain;

        // Let the user press Enter in either password box to submit.
        PasswordBoxInput.KeyDown += OnPasswordKeyDown;
        PasswordVisibleInput.KeyDown += OnPasswordKeyDown;

        SignInButton.Click += async (_, _) => await DoLoginAsync();
        ShowHideToggle.Click += (_, _) => TogglePasswordVisibility();
    }

    private async void OnPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        // The IsEnabled check stops Enter from starting a second sign-in while one is running,
        // because the button stays disabled until the attempt ends.
        if (e.Key == Key.Enter && SignInButton.IsEnabled)
        {
            await DoLoginAsync();
        }
    }

    /// <summary>Switches between the masked PasswordBox and the visible TextBox,
    /// keeping the typed password in sync between the two.</summary>
    private void TogglePasswordVisibility()
    {
        _passwordVisible = !_passwordVisible;

        if (_passwordVisible)
        {
            // Copy the text before swapping visibility, so the user keeps what they typed when
            // switching modes.
            PasswordVisibleInput.Text = PasswordBoxInput.Password;
            PasswordBoxInput.Visibility = Visibility.Collapsed;
            PasswordVisibleInput.Visibility = Visibility.Visible;
            ShowHideToggle.Content = "Hide";
        }
        else
        {
            // Copy back the other way, because the visible TextBox may have been edited.
            PasswordBoxInput.Password = PasswordVisibleInput.Text;
            PasswordVisibleInput.Visibility = Visibility.Collapsed;
            PasswordBoxInput.Visibility = Visibility.Visible;
            ShowHideToggle.Content = "Show";
        }
    }

    /// <summary>The password currently typed, regardless of which mode is displayed.</summary>
    private string CurrentPassword => _passwordVisible ? PasswordVisibleInput.Text : PasswordBoxInput.Password;

    private async Task DoLoginAsync()
    {
        var domain = AuthService.NormalizeDomain(DomainInput.Text);
        var email = EmailInput.Text.Trim();
        // This reads whichever box is visible, so the password is right in either mode.
        var password = CurrentPassword;

        // Domain and email are checked after normalizing and trimming, so input that is only
        // spaces counts as empty and never reaches the server.
        if (domain.Length == 0 || email.Length == 0 || password.Length == 0)
        {
            ErrorLabel.Text = "Please enter domain, email and password.";
            return;
        }

        // Disabling the button also blocks the Enter-key path, so only one LoginAsync call runs at
        // a time.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in...";
        ErrorLabel.Text = "";

        try
        {
            await AuthService.LoginAsync(domain, email, password);

            // Success — close the window and let the app continue startup.
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign In";

            // DialogResult true tells the code that opened the window that sign-in succeeded.
            // LoginSucceeded is raised after the window closes.
            DialogResult = true;
            Close();
            LoginSucceeded?.Invoke();
        }
        catch (Exception ex)
        {
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign In";

            ErrorLabel.Text = DescribeError(ex);
        }
    }

    /// <summary>Turns any exception from sign-in into a friendly, plain-language message,
    /// so the user never has to read a stack trace or raw HTTP text.</summary>
    private static string DescribeError(Exception ex)
    {
        if (ex is ApiException api)
        {
            switch (api.StatusCode)
            {
                case 401: // Unauthorized — wrong email or password
                // A 403 gets the same message as a 401, so the user is not told whether the
                // account exists but is blocked.
                case 403: // Forbidden — account not allowed to sign in
                    return "Incorrect email or password. Please try again.";
                case 404: // This domain does not exist on the server
                    return "We couldn't find that domain. Please check it and try again.";
                default:
                    if (api.StatusCode >= 500)
                    {
                        return "The server is having trouble right now. Please try again later.";
                    }
                    // Other 4xx codes show the server's own message, falling back to a generic one
                    // when it is null.
                    return api.ServerMessage ?? "Sign in failed. Please try again.";
            }
        }

        // This is checked before HttpRequestException, so a cancelled or timed-out request gets
        // the timeout message.
        if (ex is TaskCanceledException)
        {
            // The request timed out before the server responded.
            return "The request timed out. Please check your connection and try again.";
        }

        if (ex is HttpRequestException)
        {
            // DNS failure, host unreachable, no network, TLS handshake error, etc.
            return "Couldn't connect to the server. Please check the domain and your internet connection.";
        }

        return "Something went wrong while signing in. Please try again.";
    }
}
