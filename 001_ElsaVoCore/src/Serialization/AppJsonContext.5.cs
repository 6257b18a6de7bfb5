using ElsaVo.Core.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ElsaVo.Core.Serialization;

// Source generation emits serialization code only for the types listed here, so any model passed
// to this context must have its own attribute; nested member types are picked up automatically.
// List<ServerConfig> and Dictionary<string, string> are registered as root types because they are
// read or written directly, not only as properties of another model.
[JsonSerializable(typeof(RegisterRequest))]
[JsonSerializable(typeof(RegisterResponse))]
[JsonSerializable(typeof(ActivateRequest))]
[JsonSerializable(typeof(ActivateResponse))]
[JsonSerializable(typeof(ConfigResponse))]
[JsonSerializable(typeof(StatusResponse))]
[JsonSerializable(typeof(DisconnectSignalResponse))]
[JsonSerializable(typeof(SavedUser))]
[JsonSerializable(typeof(RemoteConfig))]
[JsonSerializable(typeof(List<ServerConfig>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
// Account (username/password + device) mode
[JsonSerializable(typeof(AccountRegisterRequest))]
[JsonSerializable(typeof(RegisterEmailCodeRequest))]
[JsonSerializable(typeof(EmailCodeResponse))]
[JsonSerializable(typeof(AccountLoginRequest))]
[JsonSerializable(typeof(AccountLoginResponse))]
[JsonSerializable(typeof(PasswordResetRequestDto))]
[JsonSerializable(typeof(PasswordResetResponse))]
// Self-service forgot / change password
[JsonSerializable(typeof(ForgotPasswordRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(CaptchaResponse))]
// Device unbind (解绑)
[JsonSerializable(typeof(UnbindDeviceRequest))]
[JsonSerializable(typeof(UnbindDeviceResponse))]
[JsonSerializable(typeof(UnbindStatusResponse))]
// Google account binding (谷歌账号绑定)
[JsonSerializable(typeof(GoogleLoginRequest))]
[JsonSerializable(typeof(GoogleLoginResponse))]
[JsonSerializable(typeof(GoogleBindRequest))]
[JsonSerializable(typeof(GoogleBindResponse))]
[JsonSerializable(typeof(GoogleUnbindRequest))]
[JsonSerializable(typeof(GoogleStatusResponse))]
internal partial class AppJsonContext : JsonSerializerContext;
