namespace ElsaVo.Core.Serialization;

using System.Collections.Generic;
using System.Text.Json.Serialization;
using ElsaVo.Core.Models;

// ---------------------------------------------------------------
// P2-10 [AOT]: System.Text.Json 序列化必须走 Source Generator
// 而不是反射，否则 PublishAot 模式下所有 API 调用都会抛
// NotSupportedException「Reflection-based serialization has been
// disabled...」。
//
// 这里列出 ApiClient 真正要序列化的所有 DTO。新加 DTO 时记得
// 在这里加一条 [JsonSerializable(typeof(X))]，否则调用点会编译
// 失败（fail-fast，比运行时才发现好）。
// ---------------------------------------------------------------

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
internal partial class AppJsonContext : JsonSerializerContext { }
