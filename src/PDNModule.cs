/*
 * Captures and sends raw Ethernet frames through SharpPcap on the network interfaces that are up,
 * IPv4-capable and not loopback. Activation opens each matching pcap device in promiscuous mode
 * with a filter, and SelectParser turns arriving frames into OnGARP or OnUDP events.
 * TibboBroadcast builds UDP frames from port 65534 to 65535 on every capturing device. Their IP
 * ids come from a counter seeded randomly at each activation. Deactivation stops and closes every
 * device in caps. activelock guards both toggling and sending.
 */
using PacketDotNet;
using SharpPcap;
using SharpPcap.LibPcap;
using WinPcapDevice = SharpPcap.LibPcap.LibPcapLiveDevice;
using CaptureEventArgs = SharpPcap.PacketCapture;
using DeviceMode = SharpPcap.DeviceModes;
using ARPPacket = PacketDotNet.ArpPacket;
using EthernetPacketType = PacketDotNet.EthernetType;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace HardwareUtility
{
    internal class PDNModule
    {
        private LogDelegate log;
        internal PDNModule(LogDelegate l)
        {
            log = l;
        }
        private void Log(string msg, Exception err = null)
        {
            if (log != null)
            {
                try
                {
                    log(msg, err);
                }
                catch (Exception ex)
                {
                    Debug.Print("PDNModule Log()" + ex.Message);
                }
            }
        }
        /// <summary>
        /// Devices currently capturing; TibboBroadcast sends through exactly these.
        /// </summary>
        private List<WinPcapDevice> caps = new List<WinPcapDevice>();
        private Random rnd = new Random();
        private bool active;
        private object activelock = new object();
        /// <summary>
        /// active is assigned before SetActive runs. If activation throws partway, Active still
        /// reads true and caps may hold some of the devices, which a later set to false stops.
        /// </summary>
        internal bool Active
        {
            get
            {
                lock (activelock)
                {
                    return active;
                }
            }
            set
            {
                lock (activelock)
                {
                    if (active != value)
                    {
                        active = value;
                        SetActive(active);
                    }
                }
            }
        }
        private ushort ipid;
        private void SetActive(bool a)
        {
            if (a)
            {
                // libpcap also lists pseudo devices with no MAC (any, nflog, bluetooth), which are
                // no cards and may not open.
                var devices = CaptureDeviceList.Instance.OfType<WinPcapDevice>().Where(d => d.MacAddress != null);
                // Next(65535) yields 0 to 65534. Each frame increments the counter first, so the
                // first id sent is at least 1.
                ipid = (ushort)rnd.Next(65535);
                // Every device is opened for every qualifying interface. Only the one whose MAC
                // equals the interface's physical address starts capturing.
                foreach(var ii in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if ((ii.OperationalStatus == OperationalStatus.Up)
                        && (ii.Supports(NetworkInterfaceComponent.IPv4)
                        && (ii.NetworkInterfaceType != NetworkInterfaceType.Loopback)))
                    {
                        foreach (WinPcapDevice device in devices)
                        {
                            device.Open(DeviceMode.Promiscuous);
                            if (ii.GetPhysicalAddress().Equals(device.MacAddress))
                            {
                                // Drops frames this card sent itself. Keeps all ARP, and UDP from
                                // source port 65535 only when it is addressed to this card or to
                                // broadcast. PhysicalAddress.ToString gives twelve hex digits with
                                // no separators.
                                device.Filter = string.Format("(not (ether src {0})) and (arp or ((udp and src port 65535) and (ether dst {0} or ether dst FFFFFFFFFFFF)))", device.MacAddress.ToString());
                                device.OnPacketArrival += SelectParser;
                                // Limits how long StopCapture waits for the capture thread during
                                // deactivation.
                                device.StopCaptureTimeout = TimeSpan.FromSeconds(1);
                                device.StartCapture();
                                // A device that failed to start is closed and the exception leaves
                                // the Active setter.
                                if (!device.Started) { device.Close(); throw new InvalidOperationException(); }
                                caps.Add(device);

                                // The name is the interface's friendly name, quoted.
                                string name = "'" + device.Interface.FriendlyName + "'";
                                string mac = device.MacAddress.ToString();
                                // Colons are inserted from the right so earlier offsets stay
                                // valid: "001122334455" becomes "00:11:22:33:44:55".
                                for (int i = 10; i > 0; i -= 2) mac = mac.Insert(i, ":");
                                Log(string.Format("Сетевой интерфейс {0} ({1}) {2}", name, mac, device.Started ? "доступен" : "не доступен"));
                            }
                            else
                            {
                                // A device already capturing for an earlier interface is not
                                // closed, because that would end its running capture.
                                if (caps.FirstOrDefault(item => item.MacAddress.Equals(device.MacAddress)) == null) device.Close();
                            }
                        }
                    }
                }
                return;
            }
            // A failing StopCapture is logged and the device is still closed, so caps can always
            // be cleared.
            foreach (WinPcapDevice device in caps)
            {
                try
                {
                    device.StopCapture();                    
                }
                catch (Exception err)
                {
                    Log("Ошибка остановки захвата пакетов", err);
                }                
                device.Close();
            }
            caps.Clear();
        }
        /// <summary>
        /// Runs on the capture thread for each frame. A frame that fails to parse is logged and
        /// dropped.
        /// </summary>
        private void SelectParser(object sender, CaptureEventArgs e)
        {
            Packet p = null;
            try
            {
                p = Packet.ParsePacket(e.GetPacket().LinkLayerType, e.GetPacket().Data);
            }
            catch (Exception ex)
            {
                Log("SelectParser() ParsePacket", ex);
            }
            if(p!=null)
            {
                try
                {
                    // Only IPv4 ARP whose sender and target protocol addresses match, a gratuitous
                    // ARP, is reported, with the sender's IP.
                    if (p.PayloadPacket is ARPPacket)
                    {
                        ARPPacket arp = (ARPPacket)p.PayloadPacket;
                        if ((arp.ProtocolAddressType == EthernetPacketType.IPv4)
                            && (arp.SenderProtocolAddress.Equals(arp.TargetProtocolAddress)))
                        {
                            if (OnGARP != null) OnGARP(this, arp.SenderProtocolAddress);
                        }
                    }
                    else if (p.PayloadPacket is IPv4Packet)
                    {
                        // Every IPv4 payload is passed on as-is; the capture filter already limits
                        // these to UDP from port 65535. The cast assumes an Ethernet link layer.
                        if (OnUDP != null) OnUDP(this, (WinPcapDevice)e.Device, (EthernetPacket)p);
                    }
                }
                catch (Exception ex)
                {
                    Log("SelectParser() Select packet and event", ex);
                }
            }
        }
        internal delegate void OnGARPEvent(object sender, IPAddress addr);
        internal event OnGARPEvent OnGARP;
        internal delegate void OnUDPEvent(object sender, WinPcapDevice device, EthernetPacket packet);
        internal event OnUDPEvent OnUDP;
        /// <summary>
        /// tgtmac defaults to broadcast. One frame is sent per IPv4 address of each capturing
        /// device, but the device's address is not written into it. Source and destination IPs are
        /// both IPAddress.None, so a device with two addresses sends two frames that differ only in
        /// id.
        /// </summary>
        internal void TibboBroadcast(byte[] data, PhysicalAddress tgtmac = null)
        {
            if (tgtmac == null) tgtmac = CommonConstants.BroadcastMAC;
            foreach(WinPcapDevice dev in caps)
            {
                EthernetPacket eth = new EthernetPacket(dev.MacAddress, tgtmac, EthernetPacketType.IPv4);
                foreach(PcapAddress ip in dev.Addresses)
                {
                    if ((ip.Addr.ipAddress != null) 
                        && (ip.Addr.ipAddress.AddressFamily == AddressFamily.InterNetwork) 
                        && (ip.Addr.ipAddress != IPAddress.None))
                    {
                        IPv4Packet ipv4 = new IPv4Packet(IPAddress.None, IPAddress.None);
                        ipv4.TimeToLive = 128;
                        // The counter is shared by all devices and wraps from 65535 to 0.
                        if (ipid == 65535) ipid = 0; else ipid++;
                        ipv4.Id = ipid;
                        UdpPacket udp = new UdpPacket(65534, 65535);
                        udp.PayloadData = data;
                        ipv4.PayloadPacket = udp;
                        eth.PayloadPacket = ipv4;
                        // Checksums and lengths are computed only after the UDP packet is attached
                        // to IPv4 and Ethernet, because the UDP checksum covers the IPv4 pseudo
                        // header.
                        udp.UpdateUdpChecksum();
                        udp.UpdateCalculatedValues();
                        ipv4.UpdateIPChecksum();
                        ipv4.UpdateCalculatedValues();
                        eth.UpdateCalculatedValues();
                        lock (activelock)
                        {
                            // If deactivation happens during the loop, the next send throws
                            // instead of using a closed device. When caps is empty nothing is
                            // sent.
                            if (active) dev.SendPacket(eth); else throw new InvalidOperationException();                                
                        }
                    }
                }
            }
        }
    }
}
