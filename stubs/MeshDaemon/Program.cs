// Stand-in for the mesh network daemon that MeshClient runs as a child process.
// It is not the real daemon and joins no network: it parses the JSON config that
// MeshConfiguration.Build writes, listens on the bridge (TCP) and DNS (UDP) ports the config
// names, prints "ready" and runs until it is stopped or its parent closes its input. A bad config prints an error line and
// exits with code 1.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace WanFlow.MeshDaemon
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            TcpListener bridge;
            UdpClient dns;
            try
            {
                if (args.Length < 1) throw new InvalidOperationException("usage: MeshDaemon <config.json>");
                JObject config = JObject.Parse(File.ReadAllText(args[0]));
                var inbounds = (JArray)config["inbounds"] ?? throw new InvalidOperationException("config has no inbounds");
                JObject bridgeIn = inbounds.Children<JObject>().FirstOrDefault(i => (string)i["tag"] == "mesh-bridge") ?? throw new InvalidOperationException("config has no mesh-bridge inbound");
                JObject dnsIn = inbounds.Children<JObject>().FirstOrDefault(i => (string)i["tag"] == "mesh-dns-in") ?? throw new InvalidOperationException("config has no mesh-dns-in inbound");
                if (config["endpoints"]?.FirstOrDefault()?["control_url"] == null) throw new InvalidOperationException("config has no mesh endpoint");
                bridge = new TcpListener(IPAddress.Parse((string)bridgeIn["listen"]), (int)bridgeIn["listen_port"]);
                bridge.Start();
                dns = new UdpClient(new IPEndPoint(IPAddress.Parse((string)dnsIn["listen"]), (int)dnsIn["listen_port"]));
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
                return 1;
            }
            // Accept and close bridge connections: nothing is forwarded into a real mesh.
            new Thread(() => { while (true) { try { bridge.AcceptTcpClient().Close(); } catch (Exception) { return; } } }) { IsBackground = true }.Start();
            new Thread(() => { var from = new IPEndPoint(IPAddress.Any, 0); while (true) { try { dns.Receive(ref from); } catch (Exception) { return; } } }) { IsBackground = true }.Start();
            Console.WriteLine("ready");
            Console.Out.Flush();
            // Runs until killed, or until the parent that started it closes its standard input.
            try { while (Console.In.ReadLine() != null) { } } catch (Exception) { }
            return 0;
        }
    }
}
