/*
 * Runs the Google desktop sign-in end to end against the StandIn backend, which also answers the
 * authorization and token endpoints, with a browser program placed first on PATH. Each test points
 * the static endpoints of GoogleDesktopAuthService at its own StandIn, gets an ID token and nonce
 * from AuthorizeAsync, then hands them to the account service for login, binding or unbinding.
 */
using ElsaVo.Core.Api;
using ElsaVo.Core.Auth;

namespace ElsaVo.Core.Tests;

/// <summary>The Google flow through the sign-in stand-in (in the backend stand-in) and the browser stand-in.</summary>
public class GoogleSignInTests
{
    /// <summary>
    /// PATH and both endpoints are process-wide, so each call changes them for all later
    /// GoogleDesktopAuthService use, not only for the returned instance.
    /// </summary>
    private static GoogleDesktopAuthService PointAtStandIn(StandIn standIn, string clientId)
    {
        var browser = StandIn.RepoFile("stubs", "browser");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // The StartsWith check keeps repeated calls from stacking the directory onto PATH; placing
        // it first makes its programs win over same-named ones later on PATH.
        if (!path.StartsWith(browser)) Environment.SetEnvironmentVariable("PATH", browser + ":" + path);

        GoogleDesktopAuthService.AuthorizationEndpoint = standIn.BaseUrl + "/o/oauth2/v2/auth";
        GoogleDesktopAuthService.TokenEndpoint = standIn.BaseUrl + "/token";
        return new GoogleDesktopAuthService(clientId);
    }

    [Fact]
    public async Task GoogleLogin_LogsInAsBoundAccountUser()
    {
        await using var standIn = await StandIn.StartAsync();
        var google = PointAtStandIn(standIn, standIn.Backend.GoogleClientId);
        var client = standIn.NewClient();

        var authorized = await google.AuthorizeAsync();
        // LastError is the assertion message, so a failed login shows the server's reason.
        Assert.True(await client.Auth.LoginWithGoogleAsync(authorized.IdToken, authorized.Nonce), client.Auth.LastError);
        Assert.True(client.Auth.IsLoggedIn);
        Assert.True(client.Auth.IsAccountUser);
        // The username shown is the masked Google email.
        Assert.Equal("st***@gmail.test", client.Auth.Username);
        Assert.False(client.Auth.IsTokenExpired);

        var status = await client.Auth.GetGoogleStatusAsync();
        Assert.True(status.Bound);
        Assert.Equal("st***@gmail.test", status.EmailMasked);
        // An account created through Google alone has no password.
        Assert.False(status.HasPassword);
    }

    [Fact]
    public async Task BindAndUnbind_OnPasswordAccount_UnbindNeedsThePassword()
    {
        await using var standIn = await StandIn.StartAsync();
        var google = PointAtStandIn(standIn, standIn.Backend.GoogleClientId);
        var client = standIn.NewClient();
        Assert.True(await client.RegisterAccountAsync("pete", "secret1"));

        var authorized = await google.AuthorizeAsync();
        // Binding to an account that has a password takes that password.
        var bound = await client.Auth.BindGoogleAsync(authorized.IdToken, "secret1");
        Assert.Equal("st***@gmail.test", bound.Google?.EmailMasked);
        var status = await client.Auth.GetGoogleStatusAsync();
        Assert.True(status.Bound);
        Assert.True(status.HasPassword);

        // A wrong password throws ApiBusinessException with the server's text, and the check after
        // it shows the binding stays.
        var wrong = await Assert.ThrowsAsync<ApiBusinessException>(() => client.Auth.UnbindGoogleAsync("not-it"));
        Assert.Equal("账号密码错误", wrong.Message);
        Assert.True((await client.Auth.GetGoogleStatusAsync()).Bound);

        Assert.False((await client.Auth.UnbindGoogleAsync("secret1")).Bound);
        Assert.False((await client.Auth.GetGoogleStatusAsync()).Bound);
    }

    [Fact]
    public async Task Authorize_UnknownClientIsCancelledWithServerError_EmptyClientIsNotConfigured()
    {
        await using var standIn = await StandIn.StartAsync();

        // An unknown client id makes the authorization server answer unauthorized_client, which
        // AuthorizeAsync reports under the UserCancelled kind with that error in its message.
        var unknown = await Assert.ThrowsAsync<GoogleAuthException>(() => PointAtStandIn(standIn, "someone-else").AuthorizeAsync());
        Assert.Equal(GoogleAuthFailureKind.UserCancelled, unknown.Kind);
        Assert.Contains("unauthorized_client", unknown.Message);

        // A client id of only whitespace is reported as NotConfigured, a different kind from a
        // server refusal.
        var empty = await Assert.ThrowsAsync<GoogleAuthException>(() => PointAtStandIn(standIn, " ").AuthorizeAsync());
        Assert.Equal(GoogleAuthFailureKind.NotConfigured, empty.Kind);
    }
}
