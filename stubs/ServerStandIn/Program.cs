// Stand-in for the vendor's cloud server, which the service and the GUI reach through ServerApi.
// It registers PCs, takes their app info, pairs a phone through a one-time QR link, names the
// newest version and serves its download, keeps feedback, and relays socket requests to the
// paired phone. All state is in memory. The phone is simulated here: it answers each CTAP request
// with a CTAP2 success frame carrying back the request's CBOR parameters.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
app.UseWebSockets();

string newestVersion = app.Configuration["newest-version"] ?? "3.1.10.1";
string setupFileName = $"setup-{newestVersion}.exe";
var pcs = new ConcurrentDictionary<string, Pc>();          // registered PCs by token
var pairingLinks = new ConcurrentDictionary<string, Pc>(); // one-time pairing codes
var feedback = new ConcurrentQueue<FeedbackRequest>();
int phoneCount = 0;

string Self(HttpRequest request) => $"{request.Scheme}://{request.Host}";

// The PC of the request's bearer token, or null when the token is missing or unknown.
Pc Caller(HttpRequest request)
{
    string header = request.Headers.Authorization.ToString();
    string token = header.StartsWith("Bearer ") ? header.Substring(7) : null;
    return token != null && pcs.TryGetValue(token, out Pc pc) ? pc : null;
}

IResult UnknownToken() => Results.Json(new { error = "unknown or missing token" }, statusCode: 401);

app.MapPost("/api/pc/register", (RegisterRequest body, HttpRequest request) =>
{
    var pc = new Pc { AppID = Guid.NewGuid().ToString(), Token = Guid.NewGuid().ToString("N"), AppVersion = body.AppVersion };
    pcs[pc.Token] = pc;
    return Results.Json(new { pc.AppID, pc.Token, IdmpServerAddress = Self(request), SkmServerAddress = Self(request) });
});

app.MapPost("/api/pc/info", (AppInfoRequest body, HttpRequest request) =>
{
    Pc pc = Caller(request);
    if (pc == null)
    {
        return UnknownToken();
    }
    pc.AppVersion = body.Version;
    pc.PcName = body.PcName;
    return Results.NoContent();
});

app.MapPost("/api/pairing/qr", (HttpRequest request) =>
{
    Pc pc = Caller(request);
    if (pc == null)
    {
        return UnknownToken();
    }
    string code = Guid.NewGuid().ToString("N");
    pairingLinks[code] = pc;
    return Results.Json(new { Link = $"{Self(request)}/pair/{code}" });
});

// Opened by the phone when it scans the QR code. Each link pairs once.
app.MapGet("/pair/{code}", (string code) =>
{
    if (!pairingLinks.TryRemove(code, out Pc pc))
    {
        return Results.Json(new { error = "unknown or already used pairing link" }, statusCode: 404);
    }
    int number = Interlocked.Increment(ref phoneCount);
    var device = new Device(Guid.NewGuid().ToString(), "Stand-in Phone", $"Phone {number}", DateTime.UtcNow);
    pc.Devices[device.Id] = device;
    pc.LastDevice = device;
    return Results.Json(device);
});

app.MapGet("/api/pairing/last", (HttpRequest request) =>
{
    Pc pc = Caller(request);
    if (pc == null)
    {
        return UnknownToken();
    }
    return pc.LastDevice == null ? Results.NoContent() : Results.Json(pc.LastDevice);
});

app.MapGet("/api/version/newest", (HttpRequest request) =>
    Results.Json(new { Version = newestVersion, DownloadUrl = $"{Self(request)}/download/{setupFileName}" }));

app.MapGet("/download/{name}", (string name) => name == setupFileName
    ? Results.File(Encoding.UTF8.GetBytes($"Stand-in setup for version {newestVersion}\n"), "application/octet-stream", name)
    : Results.NotFound());

app.MapPost("/api/feedback", (FeedbackRequest body) =>
{
    feedback.Enqueue(body);
    return Results.NoContent();
});

// One socket per PC. Each request message is relayed to the phone when its DeviceID is a phone
// paired with this PC or it carries an OBR token; the phone's answer goes back on the same socket.
app.Map("/socket", async (HttpContext context) =>
{
    Pc pc = Caller(context.Request);
    if (!context.WebSockets.IsWebSocketRequest || pc == null)
    {
        context.Response.StatusCode = pc == null ? 401 : 400;
        return;
    }
    app.Logger.LogInformation("Socket of PC {AppID} connected (device {DeviceId}).", pc.AppID, context.Request.Headers["Device-Id"].ToString());
    using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
    var buffer = new byte[8192];
    while (socket.State == WebSocketState.Open)
    {
        using var message = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, context.RequestAborted);
            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        if (result.MessageType == WebSocketMessageType.Close)
        {
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            break;
        }

        RelayRequest relay = JsonSerializer.Deserialize<RelayRequest>(message.ToArray(), JsonSerializerOptions.Web);
        if (relay?.Type != "request")
        {
            continue;
        }
        bool delivered = (relay.DeviceId != null && pc.Devices.ContainsKey(relay.DeviceId)) || !string.IsNullOrEmpty(relay.ObrToken);
        if (!relay.WaitForResponse)
        {
            continue;
        }
        await Send(socket, new { Type = "delivery", relay.RequestId, Delivered = delivered });
        string answer = delivered ? PhoneAnswer(relay.Message) : null;
        if (answer != null)
        {
            // The user takes a moment to approve on the phone; the PC sends keepalives meanwhile.
            await Task.Delay(300);
            await Send(socket, new { Type = "response", relay.RequestId, Data = answer, GetInfo = (string)null });
        }
    }
});

app.Run();

static Task Send(WebSocket socket, object message) =>
    socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message, JsonSerializerOptions.Web), WebSocketMessageType.Text, true, CancellationToken.None);

// The phone: a CTAP BLE frame (0x83, 2-byte length, CTAP command, CBOR parameters) is answered with
// 0x83, the same length, status 0x00 and the same parameters. The cancel message gets no answer;
// a malformed frame gets CTAP1_ERR_INVALID_COMMAND.
static string PhoneAnswer(string message)
{
    if (string.Equals(message, "BE0000", StringComparison.OrdinalIgnoreCase))
    {
        return null;
    }
    byte[] frame;
    try
    {
        frame = Convert.FromHexString(message ?? "");
    }
    catch (FormatException)
    {
        frame = Array.Empty<byte>();
    }
    if (frame.Length < 4 || frame[0] != 0x83 || (frame[1] << 8 | frame[2]) != frame.Length - 3)
    {
        return "83000101";
    }
    frame[3] = 0x00;
    return Convert.ToHexString(frame);
}

record RegisterRequest(string AppVersion);
record AppInfoRequest(string Version, string PcName);
record FeedbackRequest(string AppID, string Email, string Description, bool IsBug, bool IsSuggestion);
record RelayRequest(string Type, ushort RequestId, string DeviceId, string Message, string ObrToken, string ProximityId, string ChannelId, bool WaitForResponse);
record Device(string Id, string Model, string Name, DateTime PairedTime);

class Pc
{
    public string AppID;
    public string Token;
    public string AppVersion;
    public string PcName;
    public Device LastDevice;
    public ConcurrentDictionary<string, Device> Devices = new ConcurrentDictionary<string, Device>();
}
