// Stand-in for the gateways on the LAN: starts every gateway listed in gateways.json (or the file given) and runs until killed.
// Console: "associate <duid> <vendor>" pairs the client waiting on that vendor's setup code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gateway
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            var hosts = new List<GatewayHost>();
            foreach (var config in GatewayConfig.Load(args.Length > 0 ? args[0] : null))
            {
                var host = new GatewayHost();
                await host.StartAsync(config.Ip, config);
                hosts.Add(host);
                Console.WriteLine("{0} \"{1}\" ({2}): session wss://{3}:{4}/wss, attach wss://{3}:{5}/wss, web https://{3}:{6}/, DNS-SD udp {3}:5353",
                    config.Duid, config.Name, config.Model, config.Ip, GatewayHost.SessionPort, GatewayHost.AttachPort, GatewayHost.WebPort);
            }
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var target = words.Length == 3 && words[0] == "associate" ? hosts.FirstOrDefault(h => h.Config.Duid == words[1]) : null;
                Console.WriteLine(target == null ? "usage: associate <duid> <vendor>" : (await target.AssociatePendingClientAsync(words[2]) ?? "no setup code pending for " + words[2]));
            }
            await Task.Delay(Timeout.Infinite);
        }
    }
}
