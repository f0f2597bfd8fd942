// Stands in for the Support Hub support server that commands the agent, on this machine only.
// It speaks the server's side of the agent's wire (join/redeem, the agent WebSocket, read-out
// codes, chat, the driver catalogue) on 127.0.0.1; a tester plays the staff from the console or
// through POST /tester. The README's stand-in section lists the routes and the tester's lines.
using System.Text;
using SupportHub;

var port = 0;
string? saveFrames = null;
for (var i = 0; i < args.Length; i++)
{
    // Both "--port 5080" and "--port=5080" are taken.
    var arg = args[i];
    var equals = arg.IndexOf('=');
    var name = equals > 0 ? arg.Substring(0, equals) : arg;
    var value = equals > 0 ? arg.Substring(equals + 1) : i + 1 < args.Length ? args[++i] : null;
    switch (name)
    {
        case "--port":
            int.TryParse(value, out port);
            break;
        case "--save-frames":
            saveFrames = value;
            break;
        default:
            Console.Error.WriteLine("unknown argument: " + arg);
            return 2;
    }
}
if (port < 1 || port > 65535)
{
    Console.Error.WriteLine("usage: SupportHub --port <port> [--save-frames <folder>]");
    return 2;
}
if (saveFrames != null) Directory.CreateDirectory(saveFrames);

var baseUrl = "http://127.0.0.1:" + port;
var log = new TesterLog();
var catalogue = Catalogue.Load(AppContext.BaseDirectory, log);
var hub = new Hub(baseUrl, saveFrames, log);

var builder = WebApplication.CreateBuilder();
builder.WebHost.UseUrls(baseUrl);
// The console belongs to the tester: only the host's own warnings and errors go there.
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

app.MapPost("/api/support/agent/join", (HttpRequest request) => hub.JoinAsync(request, "sessionCode"));
app.MapPost("/api/support/agent/redeem", (HttpRequest request) => hub.JoinAsync(request, "inviteToken"));
app.Map("/api/support/agent/ws", (HttpContext context) => hub.AgentSocketAsync(context));

app.MapPost("/api/support/agent/codes", (HttpRequest request) => hub.CreateCodeAsync(request));
app.MapGet("/api/support/agent/codes/{codeId}", (string codeId, string? secret) => hub.CodeState(codeId, secret));
app.MapPost("/api/support/agent/codes/{codeId}/answer", (string codeId, HttpRequest request) => hub.CodeActionAsync(codeId, "answer", request));
app.MapPost("/api/support/agent/codes/{codeId}/cancel", (string codeId, HttpRequest request) => hub.CodeActionAsync(codeId, "cancel", request));
app.MapPost("/api/support/agent/codes/{codeId}/report", (string codeId, HttpRequest request) => hub.CodeActionAsync(codeId, "report", request));

app.MapPost("/api/driver-setup/lookup", (HttpRequest request) => catalogue.LookupAsync(request));
app.MapPost("/api/driver-setup/grant", (HttpRequest request) => catalogue.GrantAsync(request));
app.MapGet("/api/support/driver-packages/{packageId:int}/download",
    (int packageId, string? token, HttpResponse response) => catalogue.Download(packageId, token, response));

app.MapPost("/tester", async (HttpRequest request) =>
{
    var line = await Wire.TextAsync(request);
    log.Say("> " + line);
    var output = await hub.RunAsync(line);
    if (output.Length > 0) log.Say(output);
    return Results.Text(output + "\n", "text/plain; charset=utf-8", Encoding.UTF8);
});
app.MapGet("/tester/log", (int? since, HttpResponse response) =>
{
    var (text, next) = log.Since(since ?? 0);
    // Tells a script where to ask from next time.
    response.Headers["X-Log-Next"] = next.ToString();
    return Results.Text(text, "text/plain; charset=utf-8", Encoding.UTF8);
});

// Whatever the agent asks that the stand-in does not serve is shown, so a new client's routes
// can be read off the log.
app.MapFallback("{*path}", async (HttpRequest request) =>
{
    var body = await Wire.TextAsync(request);
    log.Say($"[http] unserved {request.Method} {request.Path}{request.QueryString} {body}".TrimEnd());
    return Wire.Error(404, "Máy chủ thử không có đường dẫn này.");
});

await app.StartAsync();
log.Say($"Support Hub stand-in on {baseUrl}; type 'help' for the tester's lines.");

var console = new Thread(() =>
{
    // Without a console (stdin closed) the stand-in keeps serving; POST /tester still works.
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        log.Note("> " + line);
        var output = hub.RunAsync(line).GetAwaiter().GetResult();
        if (output.Length > 0) log.Say(output);
    }
}) { IsBackground = true };
console.Start();

await app.WaitForShutdownAsync();
return 0;
