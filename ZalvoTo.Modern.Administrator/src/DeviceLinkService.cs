/*
 * Links this administrator machine to remote devices on the LAN. The constructor loads or creates
 * a local identity and a paired-device store, both in one folder under the user's local
 * application data. Pair exchanges a code with a device and saves the result. The status, policy
 * and event calls then talk to that device and end in Touch, which stamps the last-seen time and
 * writes the device back to the store. Pulled events are re-encoded as JSON and handed to the
 * engine client for import.
 */
using System.Text;
using System.Text.Json;
using ZalvoTo.Lan;

namespace ZalvoTo.Modern.Administrator;

public sealed class DeviceLinkService
{
    /// <summary>
    /// Events requested per pull; a batch shorter than this is treated as the end of the backlog.
    /// </summary>
    private const int SyncBatchSize = 200;
    /// <summary>
    /// Caps one sync at 2,000 events (10 × 200); anything beyond waits for the next call.
    /// </summary>
    private const int MaximumSyncBatches = 10;

    private readonly DeviceStore _store;
    private readonly DeviceIdentity _identity;
    private readonly AdminEngineClient _client;

    public DeviceLinkService(AdminEngineClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
        var root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "WebBlocker",
            "lan",
            "admin");
        _identity = DeviceIdentity.LoadOrCreate(root, Environment.MachineName);
        _store = new DeviceStore(root);
    }

    public string Fingerprint => _identity.Fingerprint;

    public string AdministratorId => _identity.DeviceId;

    public IList<PairedDevice> LoadDevices() => _store.Load();

    /// <summary>
    /// A blank or whitespace code is rejected before any network call, and the code is trimmed. The
    /// name falls back to the address as typed, while Address itself is stored trimmed.
    /// </summary>
    public PairedDevice Pair(string address, int port, string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("请填写被控端显示的配对码。", nameof(code));
        }
        var response = LanClient.Pair(
            address,
            port,
            code.Trim(),
            _identity,
            Environment.MachineName);
        var device = new PairedDevice
        {
            DeviceId = response.DeviceId,
            Name = string.IsNullOrWhiteSpace(response.DeviceName) ? address : response.DeviceName,
            Address = address.Trim(),
            Port = port,
            Thumbprint = response.Thumbprint,
            Fingerprint = response.Fingerprint,
            PairedAtUtc = response.PairedAtUtc,
            LastSeenUtc = DeviceStore.FormatUtc(DateTime.UtcNow)
        };
        _store.AddOrReplace(device);
        return device;
    }

    public StatusPayload RefreshStatus(PairedDevice device)
    {
        var status = LanClient.GetStatus(device, _identity, TimeSpan.FromSeconds(10));
        Touch(device);
        return status;
    }

    /// <summary>
    /// The stored policy version is the one the device reports back, recorded only after the push
    /// returns.
    /// </summary>
    public long PushPolicy(PairedDevice device, AdminPolicy policy)
    {
        var policyJson = AdminEngineClient.BuildPolicyJson(policy);
        var result = LanClient.PushPolicy(device, _identity, policyJson, TimeSpan.FromSeconds(20));
        device.LastPolicyVersion = result.Version;
        Touch(device);
        return result.Version;
    }

    public async Task<int> SyncEventsAsync(PairedDevice device)
    {
        // First sync backfills retained history. Later syncs continue from the
        // stored cursor and catch up through at most ten bounded batches.
        var since = DeviceStore.ParseUtc(device.LastEventUtc, DateTime.MinValue);
        var imported = 0;
        var advanced = false;
        for (var batch = 0; batch < MaximumSyncBatches; batch++)
        {
            var events = LanClient.PullEvents(device, _identity, since, SyncBatchSize, TimeSpan.FromSeconds(20));
            var items = events.Items ?? new List<LanEvent>();
            if (items.Count == 0)
            {
                break;
            }

            // Tracks the latest timestamp in the batch; unparsable timestamps count as MinValue
            // and so never move the cursor.
            var newest = DateTime.MinValue;
            foreach (var item in items)
            {
                var occurredAt = DeviceStore.ParseUtc(item.OccurredAtUtc, DateTime.MinValue);
                if (occurredAt > newest) newest = occurredAt;
            }
            imported += await _client.ImportRemoteEventsAsync(
                device.DeviceId,
                BuildEventsJson(items)).ConfigureAwait(false);
            // The cursor only moves forward: with since at 10:00 and newest at 10:05, the next
            // pull starts from 10:05.
            if (newest > since)
            {
                since = newest;
                advanced = true;
            }
            // For example, 150 items ends the loop after importing them, while a full 200 goes
            // round for another batch.
            if (items.Count < SyncBatchSize) break;
        }
        // The cursor is written only if it moved, but Touch still saves the device either way.
        if (advanced)
        {
            device.LastEventUtc = DeviceStore.FormatUtc(since);
        }
        Touch(device);
        return imported;
    }

    public void Unpair(PairedDevice device)
    {
        // Only LanProtocolException is swallowed, so the local entry is still removed when the
        // device refuses; any other exception propagates and leaves the entry stored.
        try { LanClient.Unpair(device, _identity, TimeSpan.FromSeconds(10)); }
        catch (LanProtocolException) { }
        _store.Remove(device.DeviceId);
    }

    public Task<List<AdminEventRow>> GetRemoteEventsAsync(PairedDevice device, int limit)
        => _client.GetRemoteEventsAsync(device.DeviceId, limit);

    private void Touch(PairedDevice device)
    {
        device.LastSeenUtc = DeviceStore.FormatUtc(DateTime.UtcNow);
        _store.AddOrReplace(device);
    }

    /// <summary>
    /// Builds {"events":[...]} with one object per event. An empty or null URL is written as JSON
    /// null rather than a string.
    /// </summary>
    private static string BuildEventsJson(IList<LanEvent> items)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("events");
            foreach (var item in items)
            {
                writer.WriteStartObject();
                writer.WriteString("id", item.Id);
                writer.WriteString("occurredAtUtc", item.OccurredAtUtc);
                writer.WriteString("domain", item.Domain);
                writer.WriteString("method", item.Method);
                writer.WriteNumber("result", item.Result);
                if (string.IsNullOrEmpty(item.RequestedUrl)) writer.WriteNull("requestedUrl");
                else writer.WriteString("requestedUrl", item.RequestedUrl);
                writer.WriteNumber("port", item.Port);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The writer's using block has already closed, so its buffered output is flushed into the
        // stream before the bytes are read.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public void Dispose() => _identity.Dispose();
}
