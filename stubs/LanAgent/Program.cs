/*
 * Stand-in for the LAN agent: the device end that runs on a controlled computer and that this
 * repository does not hold. It listens on loopback (--port, default 18770, 0 = any free port),
 * keeps its identity and its paired administrators under DIR/lan/agent, prints a pairing code
 * (new at each start) and its fingerprint, and answers ZalvoTo.Lan requests one connection at a
 * time from the AccessEventStore on DIR/proxy.db (--data-dir, by default the proxy's folder).
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WebBlocker.Persistence;
using WebBlocker.Shared;
using ZalvoTo.Lan;

var port = 18770;
var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebBlocker");
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--data-dir") dataDirectory = args[i + 1];
    else if (args[i] == "--port") port = int.Parse(args[i + 1]);
}
var root = Path.Combine(dataDirectory, "lan", "agent");
using var identity = DeviceIdentity.LoadOrCreate(root, Environment.MachineName);
var adminsPath = Path.Combine(root, "admins.txt");
var admins = new HashSet<string>(File.Exists(adminsPath) ? File.ReadAllLines(adminsPath) : []);
var store = new AccessEventStore(Path.Combine(dataDirectory, "proxy.db"));
var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var code = RandomNumberGenerator.GetInt32(1000000).ToString("D6");

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine("Pairing code: " + code);
Console.WriteLine("Fingerprint: " + identity.Fingerprint);
Console.WriteLine("LAN agent listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
while (true)
{
    using var client = await listener.AcceptTcpClientAsync();
    try
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        await using var tls = new SslStream(client.GetStream());
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
        {
            ServerCertificate = identity.Certificate,
            ClientCertificateRequired = true,
            RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate != null,
        }, cancel.Token);
        var admin = DeviceIdentity.ThumbprintOf(tls.RemoteCertificate!);
        using var reader = new StreamReader(tls, Encoding.UTF8);
        object answer;
        try
        {
            using var request = JsonDocument.Parse(await reader.ReadLineAsync(cancel.Token) ?? "{}");
            answer = Answer(request.RootElement, admin);
        }
        catch (Exception ex)
        {
            answer = new { error = ex.Message };
        }
        await tls.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer, jsonOptions) + "\n"), cancel.Token);
    }
    catch (Exception ex)
    {
        Console.Error.WriteLine("Connection failed: " + ex.Message);
    }
}

// Pairing needs the printed code; every other request needs an administrator certificate that paired.
object Answer(JsonElement request, string admin)
{
    var op = request.GetProperty("op").GetString();
    if (op == "pair")
    {
        if (request.GetProperty("code").GetString() != code)
            return new { error = "配对码不正确，请核对被控端显示的配对码。" };
        admins.Add(admin);
        File.WriteAllLines(adminsPath, admins);
        Console.WriteLine("Paired with " + request.GetProperty("name").GetString());
        return new { deviceId = identity.DeviceId, deviceName = Environment.MachineName, pairedAtUtc = DeviceStore.FormatUtc(DateTime.UtcNow) };
    }
    if (!admins.Contains(admin))
        return new { error = "此管理端未与本机配对，请重新配对。" };
    switch (op)
    {
        case "status":
            var loaded = store.TryLoadPolicy(out var snapshot);
            return new StatusPayload
            {
                PolicyVersion = loaded ? snapshot.Version : 0,
                Rules = loaded ? snapshot.Policy.Rules.Count : 0,
                Categories = loaded ? snapshot.Policy.Categories.Count : 0,
                Events = store.QueryAccessEvents(false, null, 1, 1).TotalCount,
                PairedAdmins = admins.Count,
            };
        case "pushPolicy":
            return new PolicyPushResult { Version = store.SavePolicy(ReadPolicy(request.GetProperty("policy"))) };
        case "events":
            var since = DeviceStore.ParseUtc(request.GetProperty("sinceUtc").GetString(), DateTime.MinValue);
            var page = store.QueryAccessEvents(false, null, 1, request.GetProperty("limit").GetInt32(), since, true);
            return new EventPage
            {
                Items = page.Events.Select(item => new LanEvent
                {
                    Id = item.EventId.ToString(),
                    OccurredAtUtc = DeviceStore.FormatUtc(item.OccurredAtUtc),
                    Domain = item.Domain,
                    Method = item.Method,
                    Result = (int)item.Result,
                    RequestedUrl = item.RequestedUrl,
                    Port = item.DestinationPort ?? 0,
                }).ToList(),
            };
        case "unpair":
            admins.Remove(admin);
            File.WriteAllLines(adminsPath, admins);
            return new { };
        default:
            return new { error = "未知请求：" + op };
    }
}

// The document of AdminEngineClient.BuildPolicyJson; any mode but AllowList is a block list, as there.
static AccessPolicy ReadPolicy(JsonElement policy) => new AccessPolicy(
    policy.GetProperty("mode").GetString() == "AllowList" ? AccessMode.AllowList : AccessMode.BlockList,
    policy.GetProperty("rules").EnumerateArray().Select(rule => new DomainRule(
        Guid.NewGuid(), rule.GetProperty("domain").GetString()!, rule.GetProperty("includeSubdomains").GetBoolean(), rule.GetProperty("enabled").GetBoolean())),
    policy.GetProperty("timedCategories").EnumerateArray().Select(category => new TimedAccessCategory(
        category.GetProperty("name").GetString()!, category.GetProperty("limitMinutes").GetInt32())),
    policy.GetProperty("timedRules").EnumerateArray().Select(rule => new TimedAccessRule(
        Guid.NewGuid(), rule.GetProperty("domain").GetString()!, rule.GetProperty("includeSubdomains").GetBoolean(),
        rule.GetProperty("category").GetString()!, rule.GetProperty("enabled").GetBoolean())),
    policy.GetProperty("categories").EnumerateArray().Select(category => new CategoryConfig(
        category.GetProperty("name").GetString()!, category.GetProperty("sourceName").GetString(), category.GetProperty("enabled").GetBoolean())),
    policy.GetProperty("categoryRules").EnumerateArray().Select(rule => new CategoryRule(
        Guid.NewGuid(), rule.GetProperty("category").GetString()!, rule.GetProperty("domain").GetString()!,
        rule.GetProperty("includeSubdomains").GetBoolean(), rule.GetProperty("enabled").GetBoolean())));
