using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace ElsaVo.Core.Serialization
{
    // Every type passed to JsonSerializer through this context must be listed here; the source
    // generator emits metadata only for listed types and for the types they reach, so a new
    // request or response model that is left out cannot be serialized through AppJsonContext.
    // List<ServerConfig> and Dictionary<string, string> are listed as whole collection types
    // because callers serialize those shapes directly, and a generic instantiation gets no
    // metadata of its own from its element type being reachable somewhere else.
    [JsonSerializable(typeof(Models.RegisterRequest))]
    [JsonSerializable(typeof(Models.RegisterResponse))]
    [JsonSerializable(typeof(Models.ActivateRequest))]
    [JsonSerializable(typeof(Models.ActivateResponse))]
    [JsonSerializable(typeof(Models.ConfigResponse))]
    [JsonSerializable(typeof(Models.StatusResponse))]
    [JsonSerializable(typeof(Models.DisconnectSignalResponse))]
    [JsonSerializable(typeof(Models.SavedUser))]
    [JsonSerializable(typeof(Models.RemoteConfig))]
    [JsonSerializable(typeof(List<Models.ServerConfig>))]
    [JsonSerializable(typeof(Dictionary<string, string>))]
    [JsonSerializable(typeof(Models.AccountRegisterRequest))]
    [JsonSerializable(typeof(Models.RegisterEmailCodeRequest))]
    [JsonSerializable(typeof(Models.EmailCodeResponse))]
    [JsonSerializable(typeof(Models.AccountLoginRequest))]
    [JsonSerializable(typeof(Models.AccountLoginResponse))]
    [JsonSerializable(typeof(Models.PasswordResetRequestDto))]
    [JsonSerializable(typeof(Models.PasswordResetResponse))]
    [JsonSerializable(typeof(Models.ForgotPasswordRequest))]
    [JsonSerializable(typeof(Models.ChangePasswordRequest))]
    [JsonSerializable(typeof(Models.CaptchaResponse))]
    [JsonSerializable(typeof(Models.UnbindDeviceRequest))]
    [JsonSerializable(typeof(Models.UnbindDeviceResponse))]
    [JsonSerializable(typeof(Models.UnbindStatusResponse))]
    [JsonSerializable(typeof(Models.GoogleLoginRequest))]
    [JsonSerializable(typeof(Models.GoogleLoginResponse))]
    [JsonSerializable(typeof(Models.GoogleBindRequest))]
    [JsonSerializable(typeof(Models.GoogleBindResponse))]
    [JsonSerializable(typeof(Models.GoogleUnbindRequest))]
    [JsonSerializable(typeof(Models.GoogleStatusResponse))]
    internal partial class AppJsonContext : JsonSerializerContext { }
}
