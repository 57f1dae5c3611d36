// Stand-in for the gateways on the LAN: starts every gateway listed in gateways.json (or the file given) and runs until killed.
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Gateway
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            foreach (var config in GatewayConfig.Load(args.Length > 0 ? args[0] : null))
            {
                await new GatewayHost().StartAsync(config.Ip, config);
                Console.WriteLine("{0} \"{1}\" ({2}): session wss://{3}:{4}/wss, attach wss://{3}:{5}/wss, web https://{3}:{6}/, DNS-SD udp {3}:5353",
                    config.Duid, config.Name, config.Model, config.Ip, GatewayHost.SessionPort, GatewayHost.AttachPort, GatewayHost.WebPort);
            }
            await Task.Delay(Timeout.Infinite);
        }
    }
}
