// Stand-in for the ElsaVo account backend, which cannot be had here. Start it with
//   LANVEREL_APP_SECRET=... LANVEREL_AES_KEY=... dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
// and give the App the same two values (and LANVEREL_API_URL) in its environment.
using ElsaVo.StandIn.Backend;

var appSecret = Environment.GetEnvironmentVariable("LANVEREL_APP_SECRET");
var aesKey = Environment.GetEnvironmentVariable("LANVEREL_AES_KEY");
if (string.IsNullOrEmpty(appSecret) || string.IsNullOrEmpty(aesKey))
{
    Console.Error.WriteLine("LANVEREL_APP_SECRET and LANVEREL_AES_KEY must be set");
    return 1;
}

var backend = new StandInBackend(appSecret, aesKey);
// The sign-in stand-in accepts the client id the App is given (LANVEREL_GOOGLE_CLIENT_ID).
var googleClientId = Environment.GetEnvironmentVariable("LANVEREL_GOOGLE_CLIENT_ID");
if (!string.IsNullOrEmpty(googleClientId)) backend.GoogleClientId = googleClientId;
backend.Build(args).Run();
return 0;
