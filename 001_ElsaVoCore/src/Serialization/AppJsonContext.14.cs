using System.Collections.Generic;
using System.Text.Json.Serialization;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Serialization;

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
[JsonSerializable(typeof(AccountRegisterRequest))]
[JsonSerializable(typeof(RegisterEmailCodeRequest))]
[JsonSerializable(typeof(EmailCodeResponse))]
[JsonSerializable(typeof(AccountLoginRequest))]
[JsonSerializable(typeof(AccountLoginResponse))]
[JsonSerializable(typeof(PasswordResetRequestDto))]
[JsonSerializable(typeof(PasswordResetResponse))]
[JsonSerializable(typeof(ForgotPasswordRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(CaptchaResponse))]
[JsonSerializable(typeof(UnbindDeviceRequest))]
[JsonSerializable(typeof(UnbindDeviceResponse))]
[JsonSerializable(typeof(UnbindStatusResponse))]
[JsonSerializable(typeof(GoogleLoginRequest))]
[JsonSerializable(typeof(GoogleLoginResponse))]
[JsonSerializable(typeof(GoogleBindRequest))]
[JsonSerializable(typeof(GoogleBindResponse))]
[JsonSerializable(typeof(GoogleUnbindRequest))]
[JsonSerializable(typeof(GoogleStatusResponse))]
internal partial class AppJsonContext : JsonSerializerContext;
