/*
 * The administrator's paired devices, kept in one file (devices.json) under the given folder. Times
 * are stored as round-trip UTC strings.
 */
using System.Globalization;
using System.Text.Json;

namespace ZalvoTo.Lan;

public sealed class DeviceStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _path;

    public DeviceStore(string root)
    {
        Directory.CreateDirectory(root);
        _path = Path.Combine(root, "devices.json");
    }

    public IList<PairedDevice> Load() => File.Exists(_path)
        ? JsonSerializer.Deserialize<List<PairedDevice>>(File.ReadAllText(_path), JsonOptions) ?? new List<PairedDevice>()
        : new List<PairedDevice>();

    /// <summary>Replaces the stored device with the same id in place, or adds it at the end.</summary>
    public void AddOrReplace(PairedDevice device)
    {
        var devices = Load();
        var index = devices.Select(item => item.DeviceId).ToList().IndexOf(device.DeviceId);
        if (index >= 0) devices[index] = device;
        else devices.Add(device);
        Save(devices);
    }

    public void Remove(string deviceId) => Save(Load().Where(item => item.DeviceId != deviceId).ToList());

    public static string FormatUtc(DateTime value) => value.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    public static DateTime ParseUtc(string? value, DateTime fallback) =>
        DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed)
            ? parsed
            : fallback;

    private void Save(IList<PairedDevice> devices) => File.WriteAllText(_path, JsonSerializer.Serialize(devices, JsonOptions));
}

public sealed class PairedDevice
{
    public string DeviceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public string Thumbprint { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PairedAtUtc { get; set; } = "";
    public string LastSeenUtc { get; set; } = "";
    public long LastPolicyVersion { get; set; }
    public string? LastEventUtc { get; set; }
}
