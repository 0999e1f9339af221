// Stand-in for the company's server: the REST routes of ApiClient.cs, the file server of IGetPic and
// IGetMp3, the SignalR hub /RemoteFunctionHub, and the seat's side (/seat/...). State is in memory,
// seeded from seed.json; server info comes from configuration.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace SmartDS.Server
{
    public record CaseSeed(string CaseId, string CaseCode, string RegistNo, string Phone, string CarNumber);
    public record Document(string CaseId, int Type, DateTime UpdatedOn, string AttachmentPath);
    public record Guidepic(int Id, string Name, string PicPath);
    public record Region(string Id, string Name);
    public record StaffSeed(string StaffId, string Account, string Password);
    public record Seed(List<CaseSeed> Cases, List<Document> Documents, List<Guidepic> Guidepics, List<Region> Regions, List<StaffSeed> Staff);
    public record Sent(string From, string To, string Method, string Message);
    public record Grant(string Subject, bool Staff, DateTime Expiry);

    public class ServerInfo
    {
        public string AndroidVer { get; set; }
        public string Android2bVer { get; set; }
        public string AndroidUrl { get; set; }
        public int VideoWidth { get; set; }
        public int VideoHeight { get; set; }
    }

    /// <summary>Everything the server knows; one lock guards it. Tokens are kept under DataDir/state (not served), so a restart keeps logins.</summary>
    public class State
    {
        public Seed Seed;
        public ServerInfo Info = new ServerInfo();
        public int TokenSeconds;
        public string DataDir;
        public bool AcceptAppInfo = true;
        public Dictionary<string, Grant> Tokens = new();
        public readonly List<string> Queue = new();
        public readonly List<string> Online = new();
        public readonly Dictionary<string, string> Inspectors = new();
        public readonly List<Sent> Messages = new();
        public readonly List<(string CaseId, JsonElement Cmd)> Uploads = new();
        public readonly List<(string CaseId, JsonElement Info)> AppInfos = new();

        public string TokenFile => Path.Combine(DataDir, "state", "tokens.json");

        public string Issue(string subject, bool staff)
        {
            var token = Guid.NewGuid().ToString("N");
            lock (this)
            {
                Tokens[token] = new Grant(subject, staff, DateTime.UtcNow.AddSeconds(TokenSeconds));
                File.WriteAllText(TokenFile, JsonSerializer.Serialize(Tokens));
            }
            return token;
        }

        /// <summary>The token's case (or staff id), null when it is missing, unknown or expired.</summary>
        public (string Subject, bool Staff)? Check(string token)
        {
            lock (this)
                return token != null && Tokens.TryGetValue(token, out var t) && t.Expiry > DateTime.UtcNow ? (t.Subject, t.Staff) : null;
        }

        public object SessionIn(string caseId)
        {
            var c = Seed.Cases.First(x => x.CaseId == caseId);
            lock (this)
            {
                if (Inspectors.ContainsKey(caseId)) return new { c.CaseId, c.RegistNo, WaitingCount = -1 };
                if (!Queue.Contains(caseId)) Queue.Add(caseId);
                return new { c.CaseId, c.RegistNo, WaitingCount = Queue.IndexOf(caseId) };
            }
        }
    }

    public class RemoteFunctionHub : Hub
    {
        readonly State state;
        public RemoteFunctionHub(State state) { this.state = state; }

        public override async Task OnConnectedAsync()
        {
            var request = Context.GetHttpContext().Request;
            if (state.Check(request.Query["access_token"].FirstOrDefault() ?? StandIn.Bearer(request)) is not { } who) { Context.Abort(); return; }
            Context.Items["user"] = who.Subject;
            await Groups.AddToGroupAsync(Context.ConnectionId, who.Subject);
            lock (state) state.Online.Add(who.Subject);
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            lock (state) state.Online.Remove((string)Context.Items["user"]);
            return Task.CompletedTask;
        }

        /// <summary>Records the message for that user and forwards it to that user's connections.</summary>
        public Task SendMessageToUserById(string userId, string method, string message)
        {
            lock (state) state.Messages.Add(new Sent((string)Context.Items["user"], userId, method, message));
            return Clients.Group(userId).SendAsync(method, message);
        }
    }

    public static class StandIn
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
            var config = builder.Configuration;
            var state = new State
            {
                Seed = JsonSerializer.Deserialize<Seed>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json"))),
                TokenSeconds = config.GetValue("TokenSeconds", 3600),
                DataDir = config["DataDir"] ?? Path.Combine(Path.GetTempPath(), "smartds-server-" + Guid.NewGuid().ToString("N")),
            };
            config.GetSection("ServerInfo").Bind(state.Info);
            Directory.CreateDirectory(Path.GetDirectoryName(state.TokenFile));
            if (File.Exists(state.TokenFile)) state.Tokens = JsonSerializer.Deserialize<Dictionary<string, Grant>>(File.ReadAllText(state.TokenFile));
            builder.Services.AddSingleton(state);
            builder.Services.AddSignalR();
            var app = builder.Build();
            app.UseWebSockets();
            app.MapHub<RemoteFunctionHub>("/RemoteFunctionHub");
            Map(app, state);
            return app;
        }

        static IResult Refuse(string message) => Results.Json(new { message }, statusCode: 400);

        /// <summary>The token of the request's Bearer header, null without one.</summary>
        internal static string Bearer(HttpRequest request) =>
            request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;

        static object Login(State state, string subject, bool staff) => new { Token = state.Issue(subject, staff), ExpiresIn = state.TokenSeconds };

        static object Item(CaseSeed c) => new { c.CaseCode, c.RegistNo, c.CarNumber };

        static void Map(WebApplication app, State state)
        {
            var cases = state.Seed.Cases;
            app.MapPost("/api/customer-login/phone", (JsonElement body) =>
                cases.FirstOrDefault(c => c.Phone == body.GetProperty("mobilePhone").GetString()) is { } c ? Results.Ok(Login(state, c.CaseId, false)) : Refuse("该手机号码没有待处理的案件"));
            app.MapPost("/api/customer-login/registno", (JsonElement body) =>
                cases.FirstOrDefault(c => c.RegistNo == body.GetProperty("registNo").GetString()) is { } c ? Results.Ok(Login(state, c.CaseId, false)) : Refuse("案件号不存在"));
            app.MapPost("/api/login", (JsonElement body, HttpRequest request) =>
                state.Seed.Staff.FirstOrDefault(s => s.Account == body.GetProperty("account").GetString() && s.Password == body.GetProperty("password").GetString()) is { } s
                    && request.Headers["X-Scene"] == "46"
                    ? Results.Ok(Login(state, s.StaffId, true))
                    : Refuse("账号或密码错误"));
            app.MapGet("/api/ping", () => new { Time = DateTime.Now });
            app.MapGet("/api/server-info", () => state.Info);
            app.MapGet("/shutter.mp3", () => Results.File(Path.Combine(AppContext.BaseDirectory, "files", "shutter.mp3"), "audio/mpeg"));

            // The routes below need a token that has not expired.
            var api = app.MapGroup("").AddEndpointFilter(async (context, next) =>
            {
                if (state.Check(Bearer(context.HttpContext.Request)) is not { } who) return Results.Unauthorized();
                context.HttpContext.Items["who"] = who;
                return await next(context);
            });
            static (string Subject, bool Staff) Who(HttpContext http) => ((string, bool))http.Items["who"];
            api.MapGet("/api/users/current", (HttpContext http) => Who(http).Staff ? Results.Ok(new { StaffId = Who(http).Subject }) : Results.StatusCode(403));
            api.MapGet("/api/regions", () => state.Seed.Regions);
            api.MapGet("/api/case/{prefix}/{suffix}", (string prefix, string suffix) =>
                cases.Where(c => c.CaseCode.StartsWith(prefix) && c.CaseCode.EndsWith(suffix)).Select(Item));
            api.MapGet("/api/cases/registno/{registno}", (string registno) => cases.Where(c => c.RegistNo.Contains(registno)).Select(Item));
            api.MapGet("/api/cases/carnumber/{carnumber}", (string carnumber) => cases.Where(c => c.CarNumber.Contains(carnumber)).Select(Item));
            api.MapGet("/api/session-in", (HttpContext http) => state.SessionIn(Who(http).Subject));
            api.MapGet("/api/session-in/{caseId}", (string caseId) =>
                cases.Any(c => c.CaseId == caseId) ? Results.Ok(state.SessionIn(caseId)) : Refuse("案件不存在"));
            api.MapGet("/api/elec-evi", (HttpContext http) => state.Seed.Documents.Where(d => d.CaseId == Who(http).Subject)
                .Select(d => new { d.Type, d.UpdatedOn, d.AttachmentPath, cases.First(c => c.CaseId == d.CaseId).RegistNo }));
            api.MapGet("/api/guidepics/0", () => state.Seed.Guidepics);
            api.MapPost("/api/file/upload/{caseId}", (string caseId, JsonElement cmd) =>
            {
                lock (state) state.Uploads.Add((caseId, cmd));
                return new { FileName = Path.GetFileName(cmd.GetProperty("picpath").GetString()) };
            });
            api.MapPost("/api/app-info", (JsonElement cmd) =>
            {
                if (!state.AcceptAppInfo) return Results.StatusCode(503);
                lock (state) state.AppInfos.Add((cmd.GetProperty("caseId").GetString(), cmd));
                return Results.Ok();
            });
            api.MapPost("/api/upload", async (IFormFile file) =>
            {
                var name = "upload-" + Guid.NewGuid().ToString("N") + Path.GetExtension(file.FileName);
                using (var target = File.Create(Path.Combine(state.DataDir, name))) await file.CopyToAsync(target);
                return new { Path = name };
            }).DisableAntiforgery();

            // Stored uploads and seed files, by their relative path.
            app.MapGet("/{**path}", (string path) =>
            {
                var name = Path.GetFileName(Uri.UnescapeDataString(path ?? ""));
                var file = new[] { state.DataDir, Path.Combine(AppContext.BaseDirectory, "files") }.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists);
                return name != "" && file != null ? Results.File(file, name.EndsWith(".apk") ? "application/vnd.android.package-archive" : "image/" + Path.GetExtension(name).TrimStart('.')) : Results.NotFound();
            });

            // The seat's side: push a call to the app, read what the app sent.
            app.MapPost("/seat/{caseId}/{method}", async (string caseId, string method, HttpRequest request, IHubContext<RemoteFunctionHub> hub) =>
            {
                var body = await new StreamReader(request.Body).ReadToEndAsync();
                object[] args = body.Trim() == "" ? Array.Empty<object>()
                    : JsonDocument.Parse(body).RootElement is var e && e.ValueKind is JsonValueKind.Object or JsonValueKind.Array ? new object[] { e.GetRawText() } : new object[] { e.Clone() };
                if (method == "InspectorId")
                    lock (state) { state.Inspectors[caseId] = args[0].ToString(); state.Queue.Remove(caseId); }
                await hub.Clients.Group(caseId).SendCoreAsync(method, args);
                return Results.Ok();
            });
            app.MapGet("/seat/{caseId}", (string caseId) =>
            {
                lock (state)
                    return Results.Json(new
                    {
                        Inspector = state.Inspectors.GetValueOrDefault(caseId),
                        Online = state.Online.Contains(caseId),
                        Messages = state.Messages.Where(m => m.From == caseId).ToList(),
                        Uploads = state.Uploads.Where(u => u.CaseId == caseId).Select(u => u.Cmd).ToList(),
                        AppInfos = state.AppInfos.Where(a => a.CaseId == caseId).Select(a => a.Info).ToList(),
                    });
            });
            app.MapPost("/seat/app-info/{accept:bool}", (bool accept) => state.AcceptAppInfo = accept);
        }
    }

    public static class Program
    {
        public static void Main(string[] args) => StandIn.Build(args).Run();
    }
}
