/*
 * This computer's LAN identity: a self-signed certificate with its private key, kept as
 * identity.pfx under the given folder and reused on the next start. Both ends of a LAN connection
 * present it. Its SHA-256 hash is the thumbprint that the other end pins, and the same hash in
 * groups of four is the fingerprint that the user compares on both screens.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZalvoTo.Lan;

public sealed class DeviceIdentity : IDisposable
{
    private DeviceIdentity(X509Certificate2 certificate)
    {
        Certificate = certificate;
        DeviceId = certificate.SerialNumber.ToLowerInvariant();
        Fingerprint = FingerprintOf(ThumbprintOf(certificate));
    }

    public X509Certificate2 Certificate { get; }

    public string DeviceId { get; }

    public string Fingerprint { get; }

    public static DeviceIdentity LoadOrCreate(string root, string machineName)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, "identity.pfx");
        if (!File.Exists(path))
        {
            var name = new X500DistinguishedNameBuilder();
            name.AddCommonName(machineName);
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(name.Build(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        }
        return new DeviceIdentity(X509CertificateLoader.LoadPkcs12FromFile(path, null));
    }

    public static string ThumbprintOf(X509Certificate certificate) => certificate.GetCertHashString(HashAlgorithmName.SHA256);

    internal static string FingerprintOf(string thumbprint) =>
        string.Join(" ", Enumerable.Range(0, thumbprint.Length / 4).Select(i => thumbprint.Substring(i * 4, 4)));

    public void Dispose() => Certificate.Dispose();
}
