/*
 * The administrator's end of the LAN protocol. Each call opens one TCP connection with TLS in which
 * both ends present their DeviceIdentity certificate, then writes one JSON request line and reads
 * one JSON answer line. Pairing accepts the device's certificate and records its thumbprint, and
 * every later call is pinned to that thumbprint. An answer that carries "error" is the device's
 * refusal and throws LanProtocolException with its message.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ZalvoTo.Lan;

public static class LanClient
{
    private static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static PairResponse Pair(string address, int port, string code, DeviceIdentity identity, string machineName)
    {
        var (answer, thumbprint) = SendAsync(address.Trim(), port, identity, null, new { op = "pair", code, name = machineName }, PairTimeout).GetAwaiter().GetResult();
        var response = answer.Deserialize<PairResponse>(JsonOptions)!;
        response.Thumbprint = thumbprint;
        response.Fingerprint = DeviceIdentity.FingerprintOf(thumbprint);
        return response;
    }

    public static StatusPayload GetStatus(PairedDevice device, DeviceIdentity identity, TimeSpan timeout) =>
        Send(device, identity, new { op = "status" }, timeout).Deserialize<StatusPayload>(JsonOptions)!;

    public static PolicyPushResult PushPolicy(PairedDevice device, DeviceIdentity identity, string policyJson, TimeSpan timeout)
    {
        using var policy = JsonDocument.Parse(policyJson);
        return Send(device, identity, new { op = "pushPolicy", policy = policy.RootElement }, timeout).Deserialize<PolicyPushResult>(JsonOptions)!;
    }

    /// <summary>The device's events after sinceUtc, oldest first, at most limit of them.</summary>
    public static EventPage PullEvents(PairedDevice device, DeviceIdentity identity, DateTime sinceUtc, int limit, TimeSpan timeout) =>
        Send(device, identity, new { op = "events", sinceUtc = DeviceStore.FormatUtc(sinceUtc), limit }, timeout).Deserialize<EventPage>(JsonOptions)!;

    public static void Unpair(PairedDevice device, DeviceIdentity identity, TimeSpan timeout) =>
        Send(device, identity, new { op = "unpair" }, timeout);

    /// <summary>Sends one request; a device whose certificate differs from the paired thumbprint fails the TLS handshake.</summary>
    private static JsonElement Send(PairedDevice device, DeviceIdentity identity, object request, TimeSpan timeout) =>
        SendAsync(device.Address, device.Port, identity, device.Thumbprint, request, timeout).GetAwaiter().GetResult().Answer;

    private static async Task<(JsonElement Answer, string Thumbprint)> SendAsync(string address, int port, DeviceIdentity identity, string? pinnedThumbprint, object request, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(address, port, cancel.Token);
        await using var tls = new SslStream(tcp.GetStream());
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = address,
            ClientCertificates = new X509CertificateCollection { identity.Certificate },
            LocalCertificateSelectionCallback = (_, _, _, _, _) => identity.Certificate,
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate != null && (pinnedThumbprint == null || DeviceIdentity.ThumbprintOf(certificate) == pinnedThumbprint),
        }, cancel.Token);
        await tls.WriteAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request, JsonOptions) + "\n"), cancel.Token);
        using var reader = new StreamReader(tls, Encoding.UTF8);
        var line = await reader.ReadLineAsync(cancel.Token);
        JsonElement answer = default;
        try
        {
            using var document = JsonDocument.Parse(line ?? string.Empty);
            answer = document.RootElement.Clone();
        }
        catch (JsonException) { }
        if (answer.ValueKind != JsonValueKind.Object)
            throw new LanProtocolException("被控端返回了无法识别的应答。");
        if (answer.TryGetProperty("error", out var error))
            throw new LanProtocolException(error.GetString() ?? "被控端拒绝了请求。");
        return (answer, DeviceIdentity.ThumbprintOf(tls.RemoteCertificate!));
    }
}

public sealed class LanProtocolException(string message) : Exception(message);

public sealed class PairResponse
{
    public string DeviceId { get; set; } = "";
    public string DeviceName { get; set; } = "";
    public string Thumbprint { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PairedAtUtc { get; set; } = "";
}

public sealed class StatusPayload
{
    public long PolicyVersion { get; set; }
    public int Rules { get; set; }
    public int Categories { get; set; }
    public long Events { get; set; }
    public int PairedAdmins { get; set; }
}

public sealed class PolicyPushResult
{
    public long Version { get; set; }
}

public sealed class EventPage
{
    public List<LanEvent> Items { get; set; } = new();
}

public sealed class LanEvent
{
    public string Id { get; set; } = "";
    public string OccurredAtUtc { get; set; } = "";
    public string Domain { get; set; } = "";
    public string Method { get; set; } = "";
    public int Result { get; set; }
    public string? RequestedUrl { get; set; }
    public int Port { get; set; }
}
