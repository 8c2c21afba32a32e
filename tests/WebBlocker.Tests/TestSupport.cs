/*
 * The proxy program and the LAN agent are started with dotnet from the test output folder, and the
 * lines they print tell the tests their ports, pairing code and fingerprint. The proxy's HOME is
 * set to a test folder and XDG_DATA_HOME is removed, so its data ends up under
 * DataDirectory(home). ClientThrough builds an HttpClient that sends every request through the
 * given proxy port and accepts any server certificate, passing its issuer to an optional callback.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace WebBlocker.Tests;

/// <summary>Temporary folders, a one-answer upstream web server, the started proxy program and LAN agent stand-in, and an HttpClient through the proxy.</summary>
internal static class TestSupport
{
    public static string NewTempDirectory()
    {
        // Folders are never deleted here; each one is unique because of the GUID.
        string path = Path.Combine(Path.GetTempPath(), "webblocker-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Answers every connection with 200 "upstream"; returns the port.</summary>
    public static int StartUpstream()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint after Start.
        TcpListener listener = TcpListener.Create(0);
        listener.Start();
        // The accept loop runs in the background for the rest of the test run, and each connection
        // is served on its own task.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        NetworkStream stream = client.GetStream();
                        byte[] buffer = new byte[8192];
                        string head = "";
                        // Reads until the blank line that ends the headers and ignores any body; a
                        // connection closed before that gets no answer.
                        while (!head.Contains("\r\n\r\n"))
                        {
                            int read = await stream.ReadAsync(buffer);
                            if (read == 0) return;
                            head += Encoding.ASCII.GetString(buffer, 0, read);
                        }
                        // Content-Length 8 matches "upstream"; disposing the client closes the
                        // connection after this one response.
                        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 8\r\nConnection: close\r\n\r\nupstream"));
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Starts WebBlocker.Proxy as a separate process with HOME pointed at a temporary folder, so
    /// its local application data (proxy.db, agent.port) and trusted root store live there.
    /// </summary>
    public static (Process Process, int Port) StartProxyProgram(string home)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "WebBlocker.Proxy.dll") + " --port 0")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["HOME"] = home;
        // The test process itself sets XDG_DATA_HOME in DeviceTests; removing it here makes the
        // program fall back to HOME/.local/share, the path DataDirectory builds.
        start.Environment.Remove("XDG_DATA_HOME");
        Process process = Process.Start(start)!;
        string line;
        // Skips output until the "Proxy listening" line; if the program exits first, ReadLine
        // returns null and its error output becomes the exception message.
        do line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(process.StandardError.ReadToEnd());
        while (!line.StartsWith("Proxy listening"));
        // The port is the text after the last colon of that line.
        return (process, int.Parse(line.Substring(line.LastIndexOf(':') + 1)));
    }

    /// <summary>Starts the LAN agent stand-in on a free loopback port over the given data folder and reads its printed code and fingerprint.</summary>
    public static (Process Process, int Port, string Code, string Fingerprint) StartLanAgent(string dataDirectory)
    {
        // The data folder is quoted so a path with spaces stays one argument.
        ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "LanAgent.dll") + " --port 0 --data-dir \"" + dataDirectory + "\"")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process process = Process.Start(start)!;
        string[] lines = new string[3];
        for (int i = 0; i < lines.Length; i++)
            lines[i] = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException(process.StandardError.ReadToEnd());
        // The first line holds the pairing code, the second the fingerprint, and the third ends
        // with the port after its last colon.
        return (process, int.Parse(lines[2].Substring(lines[2].LastIndexOf(':') + 1)), lines[0].Substring("Pairing code: ".Length), lines[1].Substring("Fingerprint: ".Length));
    }

    /// <summary>
    /// Matches the HOME/.local/share path the programs use when XDG_DATA_HOME is unset.
    /// </summary>
    public static string DataDirectory(string home) => Path.Combine(home, ".local", "share", "WebBlocker");

    public static HttpClient ClientThrough(int proxyPort, Action<string>? onCertificateIssuer = null)
    {
        SocketsHttpHandler handler = new SocketsHttpHandler { Proxy = new FixedProxy(new Uri("http://127.0.0.1:" + proxyPort)), UseProxy = true };
        // Any server certificate is accepted, so the certificates the proxy issues for HTTPS hosts
        // do not stop the requests.
        handler.SslOptions.RemoteCertificateValidationCallback = (sender, certificate, chain, errors) =>
        {
            onCertificateIssuer?.Invoke(certificate!.Issuer);
            return true;
        };
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    private sealed class FixedProxy(Uri address) : IWebProxy
    {
        public ICredentials? Credentials { get; set; }
        /// <summary>
        /// Every destination, loopback included, goes to the same proxy and none is bypassed, so
        /// requests to the local upstream also pass through the proxy.
        /// </summary>
        public Uri GetProxy(Uri destination) => address;
        public bool IsBypassed(Uri host) => false;
    }
}
