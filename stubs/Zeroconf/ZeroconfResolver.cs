// Stand-in for the Zeroconf package: DNS-SD PTR queries over UDP to the loopback addresses named in BYME_DISCOVERY_ADDRESSES.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Zeroconf
{
    /// <summary>
    /// Port and Properties sit on the host itself in this stub, whereas the Zeroconf package
    /// exposes them per service through the host's Services.
    /// </summary>
    public class ZeroconfHost
    {
        public string IPAddress { get; internal set; }
        public string DisplayName { get; internal set; }
        public int Port { get; internal set; }
        public IReadOnlyDictionary<string, string> Properties { get; internal set; }
    }

    public static class ZeroconfResolver
    {
        private const int DnsPort = 5353;
        private const ushort TypeA = 1, TypePtr = 12, TypeTxt = 16, TypeSrv = 33;

        public static async Task<IReadOnlyList<ZeroconfHost>> ResolveAsync(string service, TimeSpan scanTime)
        {
            service = service.TrimEnd('.');
            var ptr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var srv = new Dictionary<string, (int Port, string Target)>(StringComparer.OrdinalIgnoreCase);
            var txt = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            var a = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var timeout = new CancellationTokenSource(scanTime))
            {
                byte[] query = BuildQuery(service);
                // The query goes by unicast only to the loopback addresses listed in
                // BYME_DISCOVERY_ADDRESSES, and other entries are dropped, whereas the Zeroconf
                // package sends its query by multicast on the network interfaces.
                foreach (string item in (Environment.GetEnvironmentVariable("BYME_DISCOVERY_ADDRESSES") ?? "").Split(','))
                {
                    if (IPAddress.TryParse(item.Trim(), out IPAddress address) && IPAddress.IsLoopback(address))
                    {
                        await udp.SendAsync(query, query.Length, new IPEndPoint(address, DnsPort));
                    }
                }
                while (!timeout.IsCancellationRequested)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await udp.ReceiveAsync(timeout.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    catch (SocketException)
                    {
                        continue;
                    }
                    try
                    {
                        ParseResponse(received.Buffer, ptr, srv, txt, a);
                    }
                    catch (Exception)
                    {
                        // A malformed answer is skipped.
                    }
                }
            }

            var hosts = new List<ZeroconfHost>();
            foreach (var pair in ptr)
            {
                if (!pair.Value.Equals(service, StringComparison.OrdinalIgnoreCase) || !srv.TryGetValue(pair.Key, out var record))
                {
                    continue;
                }
                a.TryGetValue(record.Target, out string ip);
                txt.TryGetValue(pair.Key, out var properties);
                hosts.Add(new ZeroconfHost
                {
                    IPAddress = ip,
                    DisplayName = pair.Key.Substring(0, Math.Max(0, pair.Key.Length - service.Length - 1)),
                    Port = record.Port,
                    Properties = properties ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                });
            }
            return hosts;
        }

        private static byte[] BuildQuery(string name)
        {
            var packet = new List<byte> { 0, 0, 0, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string label in name.Split('.'))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(label);
                packet.Add((byte)bytes.Length);
                packet.AddRange(bytes);
            }
            packet.AddRange(new byte[] { 0, 0, (byte)TypePtr, 0, 1 });
            return packet.ToArray();
        }

        // Records are keyed by owner name; a PTR maps instance name -> service name.
        private static void ParseResponse(byte[] buf, Dictionary<string, string> ptr, Dictionary<string, (int, string)> srv,
            Dictionary<string, Dictionary<string, string>> txt, Dictionary<string, string> a)
        {
            int questions = ReadUInt16(buf, 4);
            int records = ReadUInt16(buf, 6) + ReadUInt16(buf, 8) + ReadUInt16(buf, 10);
            int offset = 12;
            for (int i = 0; i < questions; i++)
            {
                ReadName(buf, ref offset);
                offset += 4;
            }
            for (int i = 0; i < records; i++)
            {
                string name = ReadName(buf, ref offset);
                int type = ReadUInt16(buf, offset);
                int length = ReadUInt16(buf, offset + 8);
                int data = offset + 10;
                offset = data + length;
                switch (type)
                {
                    case TypePtr:
                        int target = data;
                        ptr[ReadName(buf, ref target)] = name;
                        break;
                    case TypeSrv:
                        int host = data + 6;
                        srv[name] = (ReadUInt16(buf, data + 4), ReadName(buf, ref host));
                        break;
                    case TypeTxt:
                        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        for (int p = data; p < offset; p += buf[p] + 1)
                        {
                            string entry = Encoding.UTF8.GetString(buf, p + 1, buf[p]);
                            int equals = entry.IndexOf('=');
                            if (entry.Length > 0)
                            {
                                properties[equals < 0 ? entry : entry.Substring(0, equals)] = equals < 0 ? "" : entry.Substring(equals + 1);
                            }
                        }
                        txt[name] = properties;
                        break;
                    case TypeA:
                        a[name] = new IPAddress(new ReadOnlySpan<byte>(buf, data, 4)).ToString();
                        break;
                }
            }
        }

        private static int ReadUInt16(byte[] buf, int offset)
        {
            return (buf[offset] << 8) | buf[offset + 1];
        }

        private static string ReadName(byte[] buf, ref int offset)
        {
            var labels = new List<string>();
            int position = offset;
            int jumps = 0;
            while (buf[position] != 0)
            {
                if ((buf[position] & 0xC0) == 0xC0)
                {
                    if (jumps++ == 0)
                    {
                        offset = position + 2;
                    }
                    if (jumps > 20)
                    {
                        throw new FormatException("name compression loop");
                    }
                    position = ((buf[position] & 0x3F) << 8) | buf[position + 1];
                    continue;
                }
                labels.Add(Encoding.UTF8.GetString(buf, position + 1, buf[position]));
                position += buf[position] + 1;
            }
            if (jumps == 0)
            {
                offset = position + 1;
            }
            return string.Join(".", labels);
        }
    }
}
