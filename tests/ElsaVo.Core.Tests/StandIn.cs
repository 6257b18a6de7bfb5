using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ElsaVo.Core.Api;
using ElsaVo.Core.Auth;
using ElsaVo.StandIn.Backend;
using Microsoft.AspNetCore.Builder;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElsaVo.Core.Tests;

/// <summary>The backend stand-in hosted in-process on a free loopback port, and clients wired to it
/// as App.g.cs wires them: one VpnApiClient shared by the AuthService and the login window.</summary>
public sealed class StandIn : IAsyncDisposable
{
    /// <summary>
    /// Random per instance and passed to both the backend and every VpnApiClient, so only clients
    /// of this instance match its secret.
    /// </summary>
    public string AppSecret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public StandInBackend Backend { get; }
    public WebApplication Server { get; }
    public string BaseUrl => Server.Urls.First();

    /// <summary>
    /// Runs once, before any other code in the assembly, so every StandIn in the test run shares
    /// the same AES key.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepFilesInTemp()
    {
        // LocalApplicationData (DPAPI stand-in key, hosts cache, sb_config.json) goes to a temp folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", TempDir());
        Environment.SetEnvironmentVariable("LANVEREL_AES_KEY", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
    }

    private StandIn()
    {
        Backend = new StandInBackend(AppSecret, Environment.GetEnvironmentVariable("LANVEREL_AES_KEY")!);
        // Port 0 lets the OS pick a free port, so BaseUrl is only meaningful after StartAsync.
        Server = Backend.Build("--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning");
    }

    public static async Task<StandIn> StartAsync()
    {
        var standIn = new StandIn();
        await standIn.Server.StartAsync();
        return standIn;
    }

    public static string RepoFile(params string[] parts)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ElsaVo.slnx"))) dir = dir.Parent!;
        return Path.Combine([dir.FullName, .. parts]);
    }

    /// <summary>
    /// Each call creates a new unique folder, so clients without a dataDir never share stored
    /// state.
    /// </summary>
    public static string TempDir() => Directory.CreateTempSubdirectory("elsavo-test-").FullName;

    public Client NewClient(string? dataDir = null)
    {
        var api = new VpnApiClient(VpnApiClient.CreateHttpClient(), BaseUrl, AppSecret);
        return new Client(api, new AuthService(api, dataDir ?? TempDir()), this);
    }

    public ValueTask DisposeAsync() => Server.DisposeAsync();
}

public sealed record Client(VpnApiClient Api, AuthService Auth, StandIn StandIn)
{
    public async Task<(string Id, string Code)> CaptchaAsync()
    {
        var captcha = await Api.GetCaptchaAsync();
        // The answer comes from the backend's record rather than the captcha image.
        return (captcha.CaptchaId!, StandIn.Backend.LastCodeFor(captcha.CaptchaId!));
    }

    /// <summary>Registers an account as the login window does: captcha, e-mail code, then the form.</summary>
    public async Task<bool> RegisterAccountAsync(string username, string password, string? emailCode = null)
    {
        var email = username.ToLowerInvariant() + "@mail.test";
        var (id, code) = await CaptchaAsync();
        // A second captcha is fetched below for the form, since this one was spent on the e-mail
        // code request.
        Assert.True((await Auth.RequestRegisterEmailCodeAsync(email, id, code)).Sent);
        (id, code) = await CaptchaAsync();
        return await Auth.RegisterAccountAsync(username, password, email,
            emailCode ?? StandIn.Backend.LastCodeFor(email), id, code);
    }

    /// <summary>A registered account whose paid time a test-made card code extended.</summary>
    public async Task PaidAccountAsync(string username, string password = "secret1")
    {
        Assert.True(await RegisterAccountAsync(username, password));
        await Auth.ActivateAsync(StandIn.Backend.CreateCardCode(30));
    }

    public async Task<bool> LoginAsync(string username, string password)
    {
        var (id, code) = await CaptchaAsync();
        return await Auth.LoginAccountAsync(username, password, id, code);
    }
}
