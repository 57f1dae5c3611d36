// Stand-in for the gateway's DNS-SD announcement: answers a PTR query for _ipconnector._tcp.local on {ip}:5353 (contract 1).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Gateway
{
    internal class DnsSdResponder : IDisposable
    {
        private const string ServiceType = "_ipconnector._tcp.local";
        private const int Ttl = 120;

        private readonly UdpClient udp;
        private readonly IPAddress ip;
        private readonly GatewayConfig config;
        private readonly int sessionPort;

        public DnsSdResponder(IPAddress ip, GatewayConfig config, int sessionPort)
        {
            this.ip = ip;
            this.config = config;
            this.sessionPort = sessionPort;
            udp = new UdpClient(new IPEndPoint(ip, 5353));
            _ = ListenAsync();
        }

        public void Dispose()
        {
            udp.Dispose();
        }

        private async Task ListenAsync()
        {
            while (true)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udp.ReceiveAsync();
                }
                catch (Exception e) when (e is ObjectDisposedException || e is SocketException)
                {
                    return;
                }
                byte[] answer = Answer(received.Buffer);
                if (answer != null)
                {
                    await udp.SendAsync(answer, answer.Length, received.RemoteEndPoint);
                }
            }
        }

        private byte[] Answer(byte[] query)
        {
            string name;
            int type;
            try
            {
                int end = -1, pos = 12;
                var labels = new List<string>();
                while (query[pos] != 0)
                {
                    if ((query[pos] & 0xC0) == 0xC0)
                    {
                        end = end < 0 ? pos + 2 : end;
                        pos = ((query[pos] & 0x3F) << 8) | query[pos + 1];
                        continue;
                    }
                    labels.Add(Encoding.UTF8.GetString(query, pos + 1, query[pos]));
                    pos += query[pos] + 1;
                }
                end = end < 0 ? pos + 1 : end;
                name = string.Join(".", labels);
                type = (query[end] << 8) | query[end + 1];
            }
            catch (IndexOutOfRangeException)
            {
                return null;
            }
            // Only the first question of a query is read, and all four records go in the answer
            // section. A standard responder considers every question in the query.
            if ((query[2] & 0x80) != 0 || !string.Equals(name, ServiceType, StringComparison.OrdinalIgnoreCase) || (type != 12 && type != 255))
            {
                return null;
            }

            string instance, host;
            var txt = new List<byte>();
            lock (config)
            {
                instance = config.Duid + "." + ServiceType;
                host = config.Duid + ".local";
                foreach (string pair in new[] { "duid=" + config.Duid, "model=" + config.Model, "name=" + config.Name, "mac=" + config.Mac, "plantuid=" + config.PlantUid,
                    "plantname=" + config.PlantName, "adminuid=" + config.AdminUid, "installeruid=" + config.InstallerUid })
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(pair);
                    txt.Add((byte)Math.Min(bytes.Length, 255));
                    txt.AddRange(bytes.AsSpan(0, Math.Min(bytes.Length, 255)).ToArray());
                }
            }
            var srv = new List<byte>();
            U16(srv, 0);
            U16(srv, 0);
            U16(srv, sessionPort);
            Name(srv, host);
            var ptr = new List<byte>();
            Name(ptr, instance);

            var message = new List<byte> { query[0], query[1], 0x84, 0x00 };
            U16(message, 1);
            U16(message, 4);
            U16(message, 0);
            U16(message, 0);
            Name(message, ServiceType);
            U16(message, 12);
            U16(message, 1);
            Record(message, ServiceType, 12, ptr);
            Record(message, instance, 33, srv);
            Record(message, instance, 16, txt);
            Record(message, host, 1, new List<byte>(ip.GetAddressBytes()));
            return message.ToArray();
        }

        private static void Record(List<byte> message, string name, int type, List<byte> data)
        {
            Name(message, name);
            U16(message, type);
            U16(message, 1);
            U16(message, Ttl >> 16);
            U16(message, Ttl & 0xFFFF);
            U16(message, data.Count);
            message.AddRange(data);
        }

        private static void Name(List<byte> message, string name)
        {
            foreach (string label in name.Split('.'))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(label);
                message.Add((byte)bytes.Length);
                message.AddRange(bytes);
            }
            message.Add(0);
        }

        private static void U16(List<byte> message, int value)
        {
            message.Add((byte)(value >> 8));
            message.Add((byte)value);
        }
    }
}
