/*
 * Starts the filtering proxy: opens the store on proxy.db in the local WebBlocker folder (or the
 * folder given by --data-dir), loads the saved policy or saves an empty block list as version 1,
 * trusts the HTTPS interception authority, and listens on loopback on --port (0 = any free port)
 * until Ctrl+C. The bound port is printed and written to agent.port for the administrator.
 */
using System;
using System.IO;
using System.Threading;
using WebBlocker.Filtering;
using WebBlocker.Persistence;
using WebBlocker.Shared;

namespace WebBlocker.Proxy
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "WebBlocker");
            int port = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data-dir") dataDirectory = args[i + 1];
                else if (args[i] == "--port") port = int.Parse(args[i + 1]);
            }
            Directory.CreateDirectory(dataDirectory);

            AccessEventStore store = new AccessEventStore(Path.Combine(dataDirectory, "proxy.db"));
            PolicySnapshot snapshot;
            AccessPolicy policy;
            long version;
            if (store.TryLoadPolicy(out snapshot))
            {
                policy = snapshot.Policy;
                version = snapshot.Version;
            }
            else
            {
                policy = new AccessPolicy(AccessMode.BlockList, new DomainRule[0]);
                version = store.SavePolicy(policy);
            }

            using (HttpsInterception interception = new HttpsInterception(dataDirectory))
            {
                if (!interception.EnsureTrusted()) Console.Error.WriteLine("The HTTPS interception authority could not be trusted; blocked HTTPS hosts are refused without a page.");
                BlockPageCatalog catalog = BlockPageCatalog.CreateDefault(AppContext.BaseDirectory);
                using (DomainFilteringProxy proxy = new DomainFilteringProxy(policy, port, eventStore: store, policyVersion: version, pageCatalog: catalog, httpsInterceptor: interception))
                {
                    proxy.ValidateBlockPages();
                    proxy.Start();
                    File.WriteAllText(Path.Combine(dataDirectory, "agent.port"), proxy.Port.ToString());
                    Console.WriteLine("Proxy listening on 127.0.0.1:" + proxy.Port);

                    ManualResetEventSlim stop = new ManualResetEventSlim();
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
                    stop.Wait();
                    proxy.StopAsync().GetAwaiter().GetResult();
                }
            }
            return 0;
        }
    }
}
