// Stand-in for the studio's servers: the account API, the appearance API and the game WebSocket on 127.0.0.1:443.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

#pragma warning disable CS0649 // request fields are filled by the JSON reader

string dataDir = Path.GetFullPath(args.SkipWhile(a => a != "--data").Skip(1).FirstOrDefault() ?? "data");
Directory.CreateDirectory(dataDir);
var certificate = LoadOrCreateCertificate(dataDir);
var store = new Store(Path.Combine(dataDir, "server.json"));
var game = new Game(store);
var codes = new Dictionary<string, (string code, DateTime until)>();
const string PasswordRule = "密码需为 8-128 个字符，并包含字母、数字、特殊符号中的至少两种。";

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseShutdownTimeout(TimeSpan.FromSeconds(2));
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, 443, l => l.UseHttps(certificate)));
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/auth/login", async (HttpRequest r) =>
{
    var b = await Body<LoginRequest>(r);
    if (string.IsNullOrWhiteSpace(b?.login) || string.IsNullOrEmpty(b.password)) return Error(400, "请输入账号和密码");
    lock (store)
    {
        var a = store.Find(b.login);
        return a != null && Verify(a, b.password) ? Results.Json(Profile(a, store.SignIn(a))) : Error(401, "用户名或密码错误");
    }
});
app.MapGet("/auth/me", (HttpRequest r) =>
{
    lock (store)
    {
        var a = store.ByToken(r, out string token);
        return a == null ? Error(401, "登录状态已失效，请重新登录") : Results.Json(Profile(a, token));
    }
});
app.MapPost("/auth/logout", (HttpRequest r) =>
{
    lock (store)
    {
        if (store.ByToken(r, out string token) == null) return Error(401, "登录状态已失效，请重新登录");
        store.data.tokens.Remove(token);
        store.Save();
        return Message("已退出登录");
    }
});
app.MapPost("/auth/register/code", async (HttpRequest r) =>
{
    string email = Email((await Body<EmailRequest>(r))?.email);
    if (email == null) return Error(400, "请输入有效的邮箱地址");
    lock (store)
        if (store.data.accounts.Any(a => a.email == email)) return Error(409, "该邮箱已注册");
    return SendCode("注册", email);
});
app.MapGet("/auth/username-available", (HttpRequest r) =>
{
    string name = r.Query["username"].ToString().Trim();
    if (string.IsNullOrEmpty(name)) return Error(400, "请输入用户名");
    if (name.Contains('@')) return Results.Json(new { available = false, message = "用户名不能包含 @" });
    lock (store)
        return store.FindName(name) == null
            ? Results.Json(new { available = true, message = "用户名可用" })
            : Results.Json(new { available = false, message = "用户名已被占用" });
});
app.MapPost("/auth/register", async (HttpRequest r) =>
{
    var b = await Body<RegisterRequest>(r);
    string name = b?.username?.Trim(), email = Email(b?.email), nickname = b?.nickname?.Trim();
    if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(b.email) || string.IsNullOrWhiteSpace(b.code)) return Error(400, "请完整填写注册信息");
    if (name.Contains('@')) return Error(400, "用户名不能包含 @");
    if (email == null) return Error(400, "请输入有效的邮箱地址");
    if (!ValidPassword(b.password)) return Error(400, PasswordRule);
    lock (store)
    {
        if (store.FindName(name) != null) return Error(409, "用户名已被占用");
        if (store.data.accounts.Any(a => a.email == email)) return Error(409, "该邮箱已注册");
        if (!TakeCode("注册", email, b.code)) return Error(400, "验证码错误或已过期");
        var account = new Account
        {
            id = ++store.data.nextUserId, username = name, email = email,
            nickname = string.IsNullOrEmpty(nickname) ? name : nickname,
            appearance = "-1,0,3,-1,-1,0,-1,-1,-1,0,-1,-1,0,0,-1,-1,-1,-1,-1"
        };
        SetPassword(account, b.password);
        store.data.accounts.Add(account);
        return Results.Json(Profile(account, store.SignIn(account)));
    }
});
app.MapPost("/auth/password-reset/code", async (HttpRequest r) =>
{
    string email = Email((await Body<EmailRequest>(r))?.email);
    if (email == null) return Error(400, "请输入有效的邮箱地址");
    lock (store)
        if (!store.data.accounts.Any(a => a.email == email)) return Error(400, "该邮箱未注册");
    return SendCode("重置密码", email);
});
app.MapPost("/auth/password-reset", async (HttpRequest r) =>
{
    var b = await Body<ResetPasswordRequest>(r);
    string email = Email(b?.email);
    if (email == null || string.IsNullOrWhiteSpace(b.code)) return Error(400, "请填写邮箱和验证码");
    if (!ValidPassword(b.newPassword)) return Error(400, PasswordRule);
    lock (store)
    {
        var account = store.data.accounts.Find(a => a.email == email);
        if (account == null || !TakeCode("重置密码", email, b.code)) return Error(400, "验证码错误或已过期");
        SetPassword(account, b.newPassword);
        store.Save();
        return Message("密码已重置，请使用新密码登录");
    }
});
app.MapPost("/appearance", async (HttpRequest r) =>
{
    var b = await Body<AppearanceRequest>(r);
    lock (store)
    {
        var a = store.ByToken(r, out _);
        if (a == null) return Error(401, "登录状态已失效，请重新登录");
        var parts = b?.appearance?.Split(',');
        if (parts == null || parts.Length != 19 || !parts.All(p => int.TryParse(p, out _))) return Error(400, "外观数据无效");
        a.appearance = b.appearance;
        store.Save();
        return Message("外观已保存");
    }
});
app.Map("/game", async context =>
{
    Account account;
    lock (store) account = store.ByToken(context.Request, out _);
    if (account == null) { await Error(401, "登录状态已失效，请重新登录").ExecuteAsync(context); return; }
    if (!context.WebSockets.IsWebSocketRequest) { await Error(400, "需要 WebSocket 连接").ExecuteAsync(context); return; }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await game.RunAsync(socket, account, app.Lifetime.ApplicationStopping);
});

await app.StartAsync();
Console.WriteLine("服务器已启动 https://127.0.0.1:443");
await app.WaitForShutdownAsync();

static IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);
static IResult Message(string message) => Results.Json(new { message });
static object Profile(Account a, string token) => new { token, userId = a.id, a.username, a.email, a.nickname, a.appearance };

static async Task<T> Body<T>(HttpRequest r) where T : class
{
    try { return await JsonSerializer.DeserializeAsync<T>(r.Body, Store.Json); }
    catch (JsonException) { return null; }
}

static string Email(string email)
{
    email = email?.Trim().ToLowerInvariant();
    return email != null && Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? email : null;
}

static bool ValidPassword(string p) => p != null && p.Length >= 8 && p.Length <= 128 &&
    new[] { p.Any(char.IsLetter), p.Any(char.IsDigit), p.Any(c => !char.IsLetterOrDigit(c)) }.Count(x => x) >= 2;

static byte[] Hash(string password, string salt) =>
    Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(salt), 100_000, HashAlgorithmName.SHA256, 32);

static void SetPassword(Account a, string password)
{
    a.salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    a.hash = Convert.ToBase64String(Hash(password, a.salt));
}

static bool Verify(Account a, string password) =>
    CryptographicOperations.FixedTimeEquals(Hash(password, a.salt), Convert.FromBase64String(a.hash));

IResult SendCode(string purpose, string email)
{
    string code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    lock (codes) codes[purpose + ":" + email] = (code, DateTime.UtcNow.AddMinutes(10));
    string line = $"[邮件] {purpose}验证码 {email}: {code}";
    Console.WriteLine(line);
    // The console stands in for the e-mail; the same line goes to a mailbox file that tests read.
    lock (codes) File.AppendAllText(Path.Combine(dataDir, "mail.log"), line + Environment.NewLine);
    return Message("验证码已发送至 " + email);
}

bool TakeCode(string purpose, string email, string code)
{
    lock (codes)
        return codes.TryGetValue(purpose + ":" + email, out var c) && c.until > DateTime.UtcNow && c.code == code.Trim()
            && codes.Remove(purpose + ":" + email);
}

static X509Certificate2 LoadOrCreateCertificate(string dir)
{
    string pfx = Path.Combine(dir, "server.pfx"), pem = Path.Combine(dir, "server.pem");
    if (!File.Exists(pfx))
    {
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=api.studio.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("api.studio.example");
        names.AddDnsName("api.game-server.example");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(pfx, created.Export(X509ContentType.Pfx));
        File.Delete(pem);
    }
    var certificate = X509CertificateLoader.LoadPkcs12FromFile(pfx, null);
    if (!File.Exists(pem))
    {
        File.WriteAllText(pem + ".tmp", certificate.ExportCertificatePem() + "\n");
        File.Move(pem + ".tmp", pem);
    }
    return certificate;
}

class EmailRequest { public string email; }
class LoginRequest { public string login, password; }
class RegisterRequest { public string username, password, email, nickname, code; }
class ResetPasswordRequest { public string email, code, newPassword; }
class AppearanceRequest { public string appearance; }

class Pose
{
    public float x, y, z, cameraX, cameraY, cameraZ, forwardX, forwardY, forwardZ;

    public void CopyTo(Pose to, bool position)
    {
        if (position) (to.x, to.y, to.z) = (x, y, z);
        (to.cameraX, to.cameraY, to.cameraZ, to.forwardX, to.forwardY, to.forwardZ) = (cameraX, cameraY, cameraZ, forwardX, forwardY, forwardZ);
    }
}

class Account { public long id; public string username, email, nickname, appearance, salt, hash; public Pose pose; }
class Data { public long nextUserId; public List<Account> accounts = new(); public Dictionary<string, long> tokens = new(); }

// State in memory, written to the data file on each change; callers lock the store.
class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    readonly string path;
    public readonly Data data;

    public Store(string path)
    {
        this.path = path;
        data = File.Exists(path) ? JsonSerializer.Deserialize<Data>(File.ReadAllText(path), Json) : new Data();
    }

    public void Save()
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(data, Json));
        File.Move(path + ".tmp", path, true);
    }

    public Account FindName(string name) => data.accounts.Find(a => string.Equals(a.username, name, StringComparison.OrdinalIgnoreCase));

    public Account Find(string login)
    {
        login = login.Trim();
        return login.Contains('@') ? data.accounts.Find(a => a.email == login.ToLowerInvariant()) : FindName(login);
    }

    public Account ByToken(HttpRequest r, out string token)
    {
        string header = r.Headers.Authorization.ToString();
        token = header.StartsWith("Bearer ") ? header[7..].Trim() : "";
        return data.tokens.TryGetValue(token, out long id) ? data.accounts.Find(a => a.id == id) : null;
    }

    public string SignIn(Account a)
    {
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        data.tokens[token] = a.id;
        Save();
        return token;
    }
}
