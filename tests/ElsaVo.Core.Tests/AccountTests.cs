/*
 * Covers the account life cycle against a fresh StandIn backend per test: device registration,
 * sign-up with captcha and email code, login, password reset by mailed code, password change,
 * request signing, and the local sealing of saved secrets. Persistence is checked by building a
 * second client over the same temp directory, which must load the session the first one saved.
 * Failures are checked both by return value and by the server's message, carried in LastError or
 * in an exception.
 */
using System.Security.Cryptography;
using ElsaVo.Core.Api;
using ElsaVo.Core.Auth;
using ElsaVo.Core.Crypto;

namespace ElsaVo.Core.Tests;

public class AccountTests
{
    [Fact]
    public async Task DeviceRegistration_GivesUidAndToken_AndIsSaved()
    {
        await using var standIn = await StandIn.StartAsync();
        var dir = StandIn.TempDir();
        var client = standIn.NewClient(dir);

        Assert.True(await client.Auth.EnsureRegisteredAsync());
        Assert.False(string.IsNullOrEmpty(client.Auth.Uid));
        Assert.False(client.Auth.IsTokenExpired);

        // A new client over the same directory acts as an App restart; equal uid, token and device
        // id show all three were saved.
        var restarted = standIn.NewClient(dir).Auth;
        Assert.True(restarted.IsLoggedIn);
        Assert.Equal(client.Auth.Uid, restarted.Uid);
        Assert.Equal(client.Auth.Token, restarted.Token);
        Assert.Equal(client.Auth.DeviceId, restarted.DeviceId);
    }

    [Fact]
    public async Task RegisterAccount_WithCaptchaAndEmailCode_LogsInAndIsSaved_WrongEmailCodeFails()
    {
        await using var standIn = await StandIn.StartAsync();
        var dir = StandIn.TempDir();
        var client = standIn.NewClient(dir);

        // A made-up email code is refused with the server's message and leaves the client without
        // an account user.
        Assert.False(await client.RegisterAccountAsync("alice", "secret1", emailCode: "000000x"));
        Assert.Equal("邮箱验证码错误或已过期", client.Auth.LastError);
        Assert.False(client.Auth.IsAccountUser);

        // With the default codes the same name then registers, so the failed try did not take it.
        Assert.True(await client.RegisterAccountAsync("alice", "secret1"));
        Assert.True(client.Auth.IsAccountUser);
        var restarted = standIn.NewClient(dir).Auth;
        Assert.True(restarted.IsAccountUser);
        Assert.Equal("alice", restarted.Username);
        Assert.Equal(client.Auth.Uid, restarted.Uid);
    }

    [Fact]
    public async Task Login_SetsAndSavesSession_WrongPasswordGivesServerText()
    {
        await using var standIn = await StandIn.StartAsync();
        var owner = standIn.NewClient();
        Assert.True(await owner.RegisterAccountAsync("bob", "secret1"));

        var dir = StandIn.TempDir();
        var client = standIn.NewClient(dir);
        // A wrong password on a fresh directory keeps the client logged out and puts the server's
        // message in LastError.
        Assert.False(await client.LoginAsync("bob", "wrong-password"));
        Assert.Equal("用户名或密码错误", client.Auth.LastError);
        Assert.False(client.Auth.IsLoggedIn);

        Assert.True(await client.LoginAsync("bob", "secret1"));
        Assert.Equal(owner.Auth.Uid, client.Auth.Uid);
        Assert.False(client.Auth.IsTokenExpired);
        Assert.True(client.Auth.ExpireAt > 0);
        // ExpireAt is saved with the token, so a restart keeps the same expiry instead of
        // resetting it.
        var restarted = standIn.NewClient(dir).Auth;
        Assert.Equal(owner.Auth.Uid, restarted.Uid);
        Assert.Equal(client.Auth.Token, restarted.Token);
        Assert.Equal(client.Auth.ExpireAt, restarted.ExpireAt);
    }

    [Fact]
    public async Task ForgotPassword_ResetCodeByMail_NewPasswordWorks_OldFails()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        Assert.True(await client.RegisterAccountAsync("dave", "old-secret"));

        // Each request takes its own captcha pair, so a new one is fetched before every step.
        var (id, code) = await client.CaptchaAsync();
        Assert.True((await client.Auth.RequestPasswordResetAsync("dave", id, code)).Sent);
        // The reset code that would go out by mail is read back from the backend's record.
        var resetCode = standIn.Backend.LastCodeFor("dave@mail.test");

        (id, code) = await client.CaptchaAsync();
        // A wrong reset code is refused with the server's message, and the next try with the right
        // code still works.
        Assert.False(await client.Auth.ForgotPasswordAsync("dave", "999999x", "new-secret", id, code));
        Assert.Equal("重置验证码错误或已过期", client.Auth.LastError);
        (id, code) = await client.CaptchaAsync();
        Assert.True(await client.Auth.ForgotPasswordAsync("dave", resetCode, "new-secret", id, code));

        var other = standIn.NewClient();
        // A separate client checks the server side: the old password no longer logs in.
        Assert.False(await other.LoginAsync("dave", "old-secret"));
        Assert.True(await other.LoginAsync("dave", "new-secret"));
    }

    [Fact]
    public async Task ChangePassword_WhileLoggedIn_ThenLoginWithNewOne()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = standIn.NewClient();
        Assert.True(await client.RegisterAccountAsync("erin", "secret1"));

        // A wrong current password is refused, leaving the old one in force.
        Assert.False(await client.Auth.ChangePasswordAsync("not-it", "secret2"));
        Assert.True(await client.Auth.ChangePasswordAsync("secret1", "secret2"));

        var other = standIn.NewClient();
        Assert.False(await other.LoginAsync("erin", "secret1"));
        Assert.True(await other.LoginAsync("erin", "secret2"));
    }

    [Fact]
    public async Task Request_WithBadSignature_IsRefused()
    {
        await using var standIn = await StandIn.StartAsync();
        // Built by hand with a wrong app secret, so every request carries a signature the server
        // cannot verify.
        var api = new VpnApiClient(VpnApiClient.CreateHttpClient(), standIn.BaseUrl, "not-the-app-secret");

        // The refusal surfaces as AuthException with the server's message, even for registration
        // before any session exists.
        var ex = await Assert.ThrowsAsync<AuthException>(() => api.RegisterAsync(AuthService.GenerateDeviceId(), "pw"));
        Assert.Equal("签名校验失败", ex.Message);
    }

    [Fact]
    public void DpapiStandIn_RoundTrips_AndTamperedDataThrows()
    {
        // Encrypt returns Base64 text that must differ from the input and round-trip through
        // Decrypt.
        var sealedText = DpapiHelper.Encrypt("token-123");
        Assert.NotEqual("token-123", sealedText);
        Assert.Equal("token-123", DpapiHelper.Decrypt(sealedText));

        var bytes = Convert.FromBase64String(sealedText);
        // Flipping the lowest bit of the last byte keeps the Base64 valid but breaks
        // authentication of the sealed data.
        bytes[^1] ^= 0x01;
        // Decrypt reports the failure as InvalidOperationException wrapping the
        // CryptographicException from the sealing layer.
        var ex = Assert.Throws<InvalidOperationException>(() => DpapiHelper.Decrypt(Convert.ToBase64String(bytes)));
        Assert.IsAssignableFrom<CryptographicException>(ex.InnerException);
    }
}
