// Stand-in for a CLE or CLEM device server, with one LBUS device and one chip behind its data
// port. The real ones are hardware. One process is one device server on the card of its namespace
// of the test network (stubs/testnet.sh); the card's MAC and IP are the device's. It answers the UDP
// broadcast commands with raw frames on the card, the TCP commands on its data port in its hub
// kind's framing, passes LBUS packets to its device and chip after MSC, and sends a gratuitous ARP
// at start and then every --arp seconds. Every answer comes from its state; written settings take
// effect on E.
// Options: --card dev0 --hub CLE|CLEM --port 1001 --name N --owner O --password P --dhcp 0|1
// --secure 0|1 --version V --gateway G --arp 0 --dev-addr 1 --dev-type 80 (hex) --dev-form new|old
// --firmware 0112 (hex) --chip-addr 0 --passport 28 (hex) --mute CMD (a command left unanswered)
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceServer
{
    internal class Connection
    {
        internal bool ValidIP;
        internal bool Serial;
    }

    internal static class Program
    {
        static Dictionary<string, string> o = new Dictionary<string, string>
        {
            { "card", "dev0" }, { "hub", "CLE" }, { "port", "1001" }, { "name", "CLE" }, { "owner", "" },
            { "password", "" }, { "dhcp", "0" }, { "secure", "0" }, { "version", "1.0" }, { "gateway", "0.0.0.0" },
            { "arp", "0" }, { "dev-addr", "1" }, { "dev-type", "80" }, { "dev-form", "new" }, { "firmware", "0112" },
            { "chip-addr", "0" }, { "passport", "28" }, { "mute", null }
        };
        static object statelock = new object();
        static PhysicalAddress mac;
        static IPAddress ip, netmask, gateway;
        static int port;
        static LibPcapLiveDevice card;
        static TcpListener listener;
        static bool selected, chiparmed;
        static byte devaddr, chipaddr;
        static Dictionary<string, string> pending = new Dictionary<string, string>();

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
            var ni = NetworkInterface.GetAllNetworkInterfaces().First(n => n.Name == o["card"]);
            var ua = ni.GetIPProperties().UnicastAddresses.First(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
            ip = ua.Address;
            netmask = ua.IPv4Mask;
            gateway = IPAddress.Parse(o["gateway"]);
            port = int.Parse(o["port"]);
            devaddr = byte.Parse(o["dev-addr"]);
            chipaddr = byte.Parse(o["chip-addr"]);
            card = CaptureDeviceList.Instance.OfType<LibPcapLiveDevice>().First(d => d.Name == o["card"]);
            mac = card.MacAddress;
            card.Open(DeviceModes.Promiscuous, 100);
            card.Filter = "udp and dst port 65535";
            card.OnPacketArrival += OnFrame;
            card.StartCapture();
            StartListener();
            Console.WriteLine("{0} {1} {2} ready", o["hub"], Dot(mac), ip);
            int arp = int.Parse(o["arp"]);
            do
            {
                SendGratuitousArp();
                Thread.Sleep(arp * 1000);
            } while (arp > 0);
            Thread.Sleep(Timeout.Infinite);
        }

        static string Dot(PhysicalAddress a)
        {
            return string.Join(".", a.GetAddressBytes().Select(b => b.ToString()));
        }

        static string Echo()
        {
            return string.Format("{0}/{1}/N**{2}*/**/{3}/{4}", Dot(mac), port, o["dhcp"] == "1" ? "I" : "M", o["owner"], o["name"]);
        }

        static byte[] A(object value)
        {
            return Encoding.Default.GetBytes("A" + value);
        }

        /// <summary>
        /// Answers one command; conn is null for the UDP broadcast, where only X is answered until W
        /// selects this device. Null means no answer.
        /// </summary>
        static byte[] Command(string c, Connection conn)
        {
            lock (statelock)
            {
                if (o["mute"] != null && c.StartsWith(o["mute"])) return null;
                if (c == "X") return A(Echo());
                if (conn == null)
                {
                    if (c.StartsWith("W"))
                    {
                        selected = c.Substring(1) == Dot(mac);
                        return selected ? A("") : null;
                    }
                    if (!selected) return null;
                    if (c == "L") return A("");
                }
                else
                {
                    if (c == "GST") return new byte[] { 0x41, (byte)((conn.ValidIP ? 0x02 : 0) | (o["secure"] == "1" ? 0x08 : 0)), (byte)(conn.Serial ? 2 : 0) };
                    if (c == "SVI") conn.ValidIP = true;
                    if (c == "MSC") conn.Serial = true;
                    if (c == "SVI" || c == "MSC") return A("");
                    if (c == "V") return A(o["version"]);
                }
                switch (c)
                {
                    case "GIP": return A(ip);
                    case "GNM": return A(netmask);
                    case "GGI": return A(gateway);
                    case "GDH": return A(o["dhcp"]);
                    case "GPW": return A(o["password"]);
                    case "E":
                        // The device restarts with the new settings and answers nothing.
                        Apply();
                        selected = false;
                        return null;
                }
                if (c.StartsWith("S") && c.Length > 3 && (conn == null || conn.ValidIP))
                {
                    pending[c.Substring(1, 2)] = c.Substring(3);
                    return A("");
                }
                return null;
            }
        }

        static void Apply()
        {
            string v;
            if (pending.TryGetValue("DN", out v)) o["name"] = v;
            if (pending.TryGetValue("ON", out v)) o["owner"] = v;
            if (pending.TryGetValue("DH", out v)) o["dhcp"] = v;
            if (pending.TryGetValue("GI", out v)) gateway = IPAddress.Parse(v);
            if (pending.ContainsKey("IP") || pending.ContainsKey("NM"))
            {
                if (pending.TryGetValue("IP", out v)) ip = IPAddress.Parse(v);
                if (pending.TryGetValue("NM", out v)) netmask = IPAddress.Parse(v);
                int prefix = netmask.GetAddressBytes().Sum(b => Convert.ToString(b, 2).Count(ch => ch == '1'));
                Run("addr flush dev " + o["card"]);
                Run(string.Format("addr add {0}/{1} dev {2}", ip, prefix, o["card"]));
            }
            if (pending.TryGetValue("FE", out v))
            {
                mac = PhysicalAddress.Parse(string.Join("-", v.Split('.').Select(b => byte.Parse(b).ToString("X2"))));
                Run(string.Format("link set dev {0} address {1}", o["card"], string.Join(":", mac.GetAddressBytes().Select(b => b.ToString("x2")))));
            }
            if (pending.TryGetValue("PN", out v) && int.Parse(v) != port)
            {
                port = int.Parse(v);
                listener.Stop();
                StartListener();
            }
            pending.Clear();
            Console.WriteLine("applied: {0}", Echo());
        }

        static void Run(string args)
        {
            Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false }).WaitForExit();
        }

        /// <summary>
        /// One LBUS packet {address, length, data..., xor}; returns the reply or null.
        /// </summary>
        static byte[] Lbus(byte[] p)
        {
            lock (statelock)
            {
                byte[] d = p.Skip(2).Take(p.Length - 3).ToArray();
                bool isnew = o["dev-form"] == "new";
                if (p[0] != devaddr) return null;
                if (d.SequenceEqual(isnew ? new byte[] { 0x04, 0x05, 0xfb, 0x00 } : new byte[] { 0x04, 0x05, 0xfb }))
                {
                    ushort fw = ushort.Parse(o["firmware"], NumberStyles.HexNumber);
                    byte[] r = { (byte)(fw >> 8), (byte)fw, 0x00, byte.Parse(o["dev-type"], NumberStyles.HexNumber), 0x00, 0x00 };
                    r[5] = (byte)(r[0] ^ r[1] ^ r[2] ^ r[3] ^ r[4]);
                    return r;
                }
                if (isnew ? (d.Length == 4 && d[0] == 0x05 && d[1] == 0xfd && d[2] == 0x00) : (d.Length == 3 && d[0] == 0x05 && d[1] == 0xfd))
                {
                    devaddr = d[d.Length - 1];
                    return isnew ? new byte[] { 0x06 } : new byte[] { 0x06, 0x06, 0x06, 0x06 };
                }
                byte passport = byte.Parse(o["passport"], NumberStyles.HexNumber);
                if (d.Length >= 2 && d[1] == chipaddr)
                {
                    if (d[0] == 0x3e && d.Length == 2) return new byte[] { passport, passport };
                    if (d[0] == 0x3f && d.Length == 2) chiparmed = true;
                    if (d[0] == 0x3d && d.Length == 3 && chiparmed)
                    {
                        chipaddr = d[2];
                        chiparmed = false;
                        return new byte[] { passport, passport };
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// CLE: hub replies behind four zero bytes, LBUS replies raw. CLEM: hub replies as 0x43,
        /// length, four header bytes, payload; LBUS replies as 0x41, length, payload; each ends with
        /// the byte that makes the frame sum zero.
        /// </summary>
        static byte[] Frame(byte[] payload, bool hub)
        {
            List<byte> f = new List<byte>();
            if (o["hub"] == "CLE")
            {
                if (hub) f.AddRange(new byte[4]);
                f.AddRange(payload);
                return f.ToArray();
            }
            f.Add(hub ? (byte)0x43 : (byte)0x41);
            f.AddRange(BitConverter.GetBytes((ushort)(payload.Length + (hub ? 5 : 1))));
            if (hub) f.AddRange(new byte[4]);
            f.AddRange(payload);
            f.Add((byte)(0x100 - f.Sum(b => (int)b) % 0x100));
            return f.ToArray();
        }

        static void StartListener()
        {
            listener = new TcpListener(IPAddress.Any, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            TcpListener l = listener;
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        Socket s = l.AcceptSocket();
                        new Thread(() => Serve(s)) { IsBackground = true }.Start();
                    }
                }
                catch (Exception e) { Console.WriteLine("listener stopped: " + e.Message); }
            }) { IsBackground = true }.Start();
        }

        static void Serve(Socket s)
        {
            Connection conn = new Connection();
            List<byte> buf = new List<byte>();
            byte[] rb = new byte[4096];
            try
            {
                int n;
                while ((n = s.Receive(rb)) > 0)
                {
                    buf.AddRange(rb.Take(n));
                    while (buf.Count > 0)
                    {
                        byte[] reply = null;
                        // Hub commands start with four zero bytes; an LBUS packet to address 0 has a
                        // non-zero length byte after its first zero.
                        if (buf.Count < 4 && buf.All(b => b == 0)) break;
                        bool hub = buf.Take(4).All(b => b == 0);
                        if (hub)
                        {
                            int end = 4;
                            while (end < buf.Count && !(end + 3 < buf.Count && buf[end] == 0 && buf[end + 1] == 0 && buf[end + 2] == 0 && buf[end + 3] == 0)) end++;
                            string c = Encoding.Default.GetString(buf.GetRange(4, end - 4).ToArray());
                            buf.RemoveRange(0, end);
                            reply = Command(c, conn);
                        }
                        else if (conn.Serial)
                        {
                            if (buf.Count < 2 || buf.Count < buf[1] + 2) break;
                            byte[] p = buf.GetRange(0, buf[1] + 2).ToArray();
                            buf.RemoveRange(0, p.Length);
                            if (p.Aggregate((byte)0, (x, b) => (byte)(x ^ b)) == 0) reply = Lbus(p);
                        }
                        else buf.RemoveAt(0);
                        if (reply != null) s.Send(Frame(reply, hub));
                    }
                }
            }
            catch (Exception e) { Console.WriteLine("connection: " + e.Message); }
            s.Close();
        }

        static void OnFrame(object sender, PacketCapture e)
        {
            try
            {
                var eth = Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data) as EthernetPacket;
                var udp = eth?.Extract<UdpPacket>();
                if (udp == null || eth.SourceHardwareAddress.Equals(mac)) return;
                byte[] reply = Command(Encoding.Default.GetString(udp.PayloadData), null);
                if (reply == null) return;
                var r = new UdpPacket(65535, 65534) { PayloadData = reply };
                var ipv4 = new IPv4Packet(ip, IPAddress.Broadcast) { TimeToLive = 64, PayloadPacket = r };
                var reth = new EthernetPacket(mac, eth.SourceHardwareAddress, EthernetType.IPv4) { PayloadPacket = ipv4 };
                r.UpdateUdpChecksum();
                ipv4.UpdateIPChecksum();
                lock (card) card.SendPacket(reth);
            }
            catch (Exception ex) { Console.WriteLine("frame: " + ex.Message); }
        }

        static void SendGratuitousArp()
        {
            var arp = new ArpPacket(ArpOperation.Request, PhysicalAddress.Parse("000000000000"), ip, mac, ip);
            var eth = new EthernetPacket(mac, PhysicalAddress.Parse("FFFFFFFFFFFF"), EthernetType.Arp) { PayloadPacket = arp };
            lock (card) card.SendPacket(eth);
        }
    }
}
