using System.Collections.Generic;
using System.Text.Json.Serialization;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Serialization;

// Source-generated serializer context: only types listed here (and the types they reach) get
// compile-time metadata, so a new request or response model must be added with its own attribute
// or serializing it through this context fails at runtime. CamelCase applies to every listed type,
// so C# property names map to camelCase JSON keys unless a property overrides its name.
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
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
// 账号认证（B+H 方案）
[JsonSerializable(typeof(AccountRegisterRequest))]
[JsonSerializable(typeof(RegisterEmailCodeRequest))]
[JsonSerializable(typeof(EmailCodeResponse))]
[JsonSerializable(typeof(AccountLoginRequest))]
[JsonSerializable(typeof(AccountLoginResponse))]
[JsonSerializable(typeof(PasswordResetRequestDto))]
[JsonSerializable(typeof(PasswordResetResponse))]
// 账号增强功能
[JsonSerializable(typeof(ForgotPasswordRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(CaptchaResponse))]
[JsonSerializable(typeof(UnbindDeviceRequest))]
[JsonSerializable(typeof(UnbindDeviceResponse))]
[JsonSerializable(typeof(UnbindStatusResponse))]
// 第三方登录
[JsonSerializable(typeof(GoogleLoginRequest))]
[JsonSerializable(typeof(GoogleLoginResponse))]
[JsonSerializable(typeof(GoogleBindRequest))]
[JsonSerializable(typeof(GoogleBindResponse))]
[JsonSerializable(typeof(GoogleUnbindRequest))]
[JsonSerializable(typeof(GoogleStatusResponse))]
internal partial class AppJsonContext : JsonSerializerContext;
