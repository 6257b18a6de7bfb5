using System.Collections.Generic;
using System.Text.Json.Serialization;
using ElsaVo.Core.Models;

namespace ElsaVo.Core.Serialization;

// Source-generated System.Text.Json context.
// ---------------------------------------------------------------
// System.Text.Json 序列化必须走 Source Generator
// 而不是反射，否则 PublishAot 模式下所有 API 调用都会抛
// NotSupportedException「Reflection-based serialization has been
// disabled...」。
//
// 这里列出 ApiClient 真正要序列化的所有 DTO。新加 DTO 时记得
// 在这里加一条 [JsonSerializable(typeof(X))]，否则调用点会编译
// 失败（fail-fast，比运行时才发现好）。
// ---------------------------------------------------------------
// Source generation emits serialization code only for the types listed here, so any model passed
// to this context must have its own attribute; nested member types are picked up automatically.
// List<ServerConfig> and Dictionary<string, string> are registered as root types because they are
// read or written directly, not only as properties of another model.
// Every type passed to JsonSerializer through this context must be listed here; the source
// generator emits metadata only for listed types and for the types they reach, so a new
// request or response model that is left out cannot be serialized through AppJsonContext.
// List<ServerConfig> and Dictionary<string, string> are listed as whole collection types
// because callers serialize those shapes directly, and a generic instantiation gets no
// metadata of its own from its element type being reachable somewhere else.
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
// Account (username/password + device) mode
// 账号认证（B+H 方案）
[JsonSerializable(typeof(AccountRegisterRequest))]
[JsonSerializable(typeof(RegisterEmailCodeRequest))]
[JsonSerializable(typeof(EmailCodeResponse))]
[JsonSerializable(typeof(AccountLoginRequest))]
[JsonSerializable(typeof(AccountLoginResponse))]
[JsonSerializable(typeof(PasswordResetRequestDto))]
[JsonSerializable(typeof(PasswordResetResponse))]
// Self-service forgot / change password
// 账号增强功能
[JsonSerializable(typeof(ForgotPasswordRequest))]
[JsonSerializable(typeof(ChangePasswordRequest))]
[JsonSerializable(typeof(CaptchaResponse))]
// Device unbind (解绑)
[JsonSerializable(typeof(UnbindDeviceRequest))]
[JsonSerializable(typeof(UnbindDeviceResponse))]
[JsonSerializable(typeof(UnbindStatusResponse))]
// Google 登录 & 绑定
// Google account binding (谷歌账号绑定)
// 第三方登录
[JsonSerializable(typeof(GoogleLoginRequest))]
[JsonSerializable(typeof(GoogleLoginResponse))]
[JsonSerializable(typeof(GoogleBindRequest))]
[JsonSerializable(typeof(GoogleBindResponse))]
[JsonSerializable(typeof(GoogleUnbindRequest))]
[JsonSerializable(typeof(GoogleStatusResponse))]
internal partial class AppJsonContext : JsonSerializerContext;
