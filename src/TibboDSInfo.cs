/*
 * Keeps the parsed state of one networked device and mirrors it in a WinForms TreeNode whose
 * children are "caption value" lines. The constructor and UpdateEcho parse a slash-separated echo
 * reply; most other Update methods take one reply each and act only when its first byte is 'A'.
 * The attribute updates store the parsed value and pass it to UpdateNodeChild, which rewrites the
 * child line whose text starts with that caption or creates it, inserting it after a named sibling
 * caption when one is given. Line order therefore depends on which updates run first; captions,
 * enum labels and node tags come from the resource strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows.Forms;

namespace HardwareUtility
{
    /// <summary>
    /// For the displayed enums, UpdateNodeChild uses the numeric value as a line index into the
    /// matching resource string, so member order must match that string's line order; Unknown at 0
    /// is also what an unset field holds.
    /// </summary>
    internal enum TransportMode { Unknown, OutbandUDP, InbandTCP }
    internal enum RunMode { Unknown, Firmware, NetLoader }
    internal enum ProgrammingMode { Unknown, None, Serial, OutbandUDP, InbandTCP }
    internal enum ErrorStatus { Unknown, None, ErrorMode, EthernetPortFailure }
    internal enum IPAddressStatus { Unknown, None, DHCPObtained, Manual }
    internal enum DataConnectionStatus { Unknown, Closed, ARPPPP, Establishing, TCPEstablished, UDPEstablished, RemoteReset, LoginFailed, Login }
    internal enum BufferOverflowStatus { Unknown, None, Overflow }
    internal enum NoYesStatus { Unknown, No, Yes }
    internal enum HubType { Unknown, CLE, CLEM }
    /// <summary>
    /// Only OldHubResponse and HubResponse select a hub type in UpdateHubType; the other members
    /// give Unknown.
    /// </summary>
    internal enum TCPMessageType { HubResponse, DeviceResponse, Event, OldHubResponse, OldDeviceResponse }

    internal class TibboDSInfo
    {
        /// <summary>
        /// Separator for splitting a multi-line resource string into one label per enum value.
        /// </summary>
        internal readonly static string[] nlsa = new string[] { Environment.NewLine };

        /// <summary>
        /// Last echo reply bytes, compared by UpdateEcho to skip an unchanged reply.
        /// </summary>
        private byte[] lastinfo;
        private bool hasexcesspackets;
        private PhysicalAddress macaddress;
        private ushort port;
        private TransportMode transportmode;
        private RunMode runmode;
        private ProgrammingMode programmingmode;
        private ErrorStatus errorstatus;
        private IPAddressStatus ipaddressstatus;
        private DataConnectionStatus dataconnectionstatus;
        private BufferOverflowStatus nettoserialoverflow;
        private BufferOverflowStatus serialtonetoverflow;
        private string owner;
        private string name;
        private IPAddress ipaddress;
        private IPAddress netmask;
        private NoYesStatus dhcp;
        private string password;
        private NoYesStatus ipavailable;
        private HubType hubtype;
        private NoYesStatus secureconnection;
        private string version;
        /// <summary>
        /// Root line of this device: its Text shows the MAC address and its children are the
        /// attribute lines.
        /// </summary>
        private TreeNode node = new TreeNode();

        internal TibboDSInfo(byte[] echoreply, TransportMode tm)
        {
            // Set before UpdateEcho because UpdateEcho writes the transport mode line from this
            // field; an invalid reply makes the constructor throw ArgumentException.
            transportmode = tm;
            UpdateEcho(echoreply);
        }

        /// <summary>
        /// True replaces every child with one critical-error line; false removes only that line,
        /// and the cleared attribute lines return only when later Update calls rebuild them, which
        /// UpdateEcho skips for an unchanged reply.
        /// </summary>
        internal void UpdateExcessPackets(bool p)
        {
            hasexcesspackets = p;
            if (hasexcesspackets)
            {
                //remove all nodes
                node.Nodes.Clear();

                //add a new yellow node
                UpdateNodeChild(
                    Properties.Resources.CriticalErrorCaption, Properties.Resources.HasExcessPacketsString,
                    null, null, null, null, 1);
            }
            else
            {
                foreach (TreeNode n in node.Nodes)
                {
                    if (n.Text.StartsWith(Properties.Resources.CriticalErrorCaption) &&
                        n.Text.EndsWith(Properties.Resources.HasExcessPacketsString))
                    {
                        //remove it
                        node.Nodes.Remove(n);
                        // Stop right after Remove so enumeration does not continue over the
                        // changed collection.
                        break;
                    }
                }
            }
        }

        internal void UpdateEcho(byte[] databytes)
        {
            // lastinfo is stored before the format check, so a rejected reply that repeats returns
            // silently instead of throwing again.
            if (lastinfo == null || !lastinfo.SequenceEqual(databytes))
            {
                lastinfo = databytes;
                if (databytes != null && databytes.Length > 2 && databytes[0] == (byte)'A') //65='A'
                {
                    string[] sa = Encoding.Default.GetString(databytes.Skip(1).ToArray()).Split(new char[] { '/' });
                    macaddress = PhysicalAddress.Parse(MacDotDecToHex(sa[0]));
                    node.Text = String.Format("{0} {1}", Properties.Resources.MACCaption, sa[0]);
                    // Tag holds the resource key of the MAC caption, not display text.
                    node.Tag = GetResxNameByValue(Properties.Resources.MACCaption);
                    port = UInt16.Parse(sa[1]);

                    // These lines pass no predecessor caption, so on first parse they are appended
                    // in call order; later parses rewrite them in place.
                    UpdateNodeChild(Properties.Resources.DataPortNumberCaption, port, null, null, null, null, 1);

                    // Only 'N' means Firmware; any other character, '*' included, counts as
                    // NetLoader.
                    switch (sa[2].Substring(0, 1))
                    {
                        case "N":
                            runmode = RunMode.Firmware;
                            break;
                        default:
                            runmode = RunMode.NetLoader;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.TransportModeCaption, transportmode, Properties.Resources.TransportModeStrings, null, null, null, 1);

                    UpdateNodeChild(Properties.Resources.RunModeCaption, runmode, Properties.Resources.RunModeStrings, null, null, null, 1);

                    switch (sa[2].Substring(1, 1))
                    {
                        case "*":
                            programmingmode = ProgrammingMode.None;
                            break;
                        case "S":
                            programmingmode = ProgrammingMode.Serial;
                            break;
                        case "U":
                            programmingmode = ProgrammingMode.OutbandUDP;
                            break;
                        case "T":
                            programmingmode = ProgrammingMode.InbandTCP;
                            break;
                        default:
                            programmingmode = ProgrammingMode.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.ProgrammingModeCaption, programmingmode, Properties.Resources.ProgrammingModeStrings, null, null, null, 1);

                    switch (sa[2].Substring(2, 1))
                    {
                        case "*":
                            errorstatus = ErrorStatus.None;
                            break;
                        case "E":
                            errorstatus = ErrorStatus.ErrorMode;
                            break;
                        case "N":
                            errorstatus = ErrorStatus.EthernetPortFailure;
                            break;
                        default:
                            errorstatus = ErrorStatus.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.ErrorStatusCaption, errorstatus, Properties.Resources.ErrorStatusStrings, null, null, null, 1);

                    switch (sa[2].Substring(3, 1))
                    {
                        case "*":
                            ipaddressstatus = IPAddressStatus.None;
                            break;
                        case "I":
                            ipaddressstatus = IPAddressStatus.DHCPObtained;
                            break;
                        case "M":
                            ipaddressstatus = IPAddressStatus.Manual;
                            break;
                        default:
                            ipaddressstatus = IPAddressStatus.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.IPAddressStatusCaption, ipaddressstatus, Properties.Resources.IPAddressStatusStrings, null, null, null, 1);

                    switch (sa[2].Substring(4, 1))
                    {
                        case "*":
                            dataconnectionstatus = DataConnectionStatus.Closed;
                            break;
                        case "A":
                            dataconnectionstatus = DataConnectionStatus.ARPPPP;
                            break;
                        case "O":
                            dataconnectionstatus = DataConnectionStatus.Establishing;
                            break;
                        case "C":
                            dataconnectionstatus = DataConnectionStatus.TCPEstablished;
                            break;
                        case "U":
                            dataconnectionstatus = DataConnectionStatus.UDPEstablished;
                            break;
                        case "R":
                            dataconnectionstatus = DataConnectionStatus.RemoteReset;
                            break;
                        case "F":
                            dataconnectionstatus = DataConnectionStatus.LoginFailed;
                            break;
                        case "L":
                            dataconnectionstatus = DataConnectionStatus.Login;
                            break;
                        default:
                            dataconnectionstatus = DataConnectionStatus.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.DataConnectionStatusCaption, dataconnectionstatus, Properties.Resources.DataConnectionStatusStrings, null, null, null, 1);

                    // Position 0 flags network-to-serial overflow with 'E', position 1 flags
                    // serial-to-network overflow with 'S'.
                    switch (sa[3].Substring(0, 1))
                    {
                        case "*":
                            nettoserialoverflow = BufferOverflowStatus.None;
                            break;
                        case "E":
                            nettoserialoverflow = BufferOverflowStatus.Overflow;
                            break;
                        default:
                            nettoserialoverflow = BufferOverflowStatus.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.NetToSerialOverflowCaption, nettoserialoverflow, Properties.Resources.BufferOverflowStatusStrings, null, null, null, 1);

                    switch (sa[3].Substring(1, 1))
                    {
                        case "*":
                            serialtonetoverflow = BufferOverflowStatus.None;
                            break;
                        case "S":
                            serialtonetoverflow = BufferOverflowStatus.Overflow;
                            break;
                        default:
                            serialtonetoverflow = BufferOverflowStatus.Unknown;
                            break;
                    }

                    UpdateNodeChild(Properties.Resources.SerialToNetOverflowCaption, serialtonetoverflow, Properties.Resources.BufferOverflowStatusStrings, null, null, null, 1);

                    // Owner and name end at the next '/', and fields after the sixth are ignored.
                    owner = sa[4];

                    UpdateNodeChild(Properties.Resources.OwnerCaption, owner, null, null, null, null, 1);

                    name = sa[5];

                    UpdateNodeChild(Properties.Resources.NameCaption, name, null, null, null, null, 1);
                }
                else throw new ArgumentException();
            }
        }

        /// <summary>
        /// A bare "A" or malformed address makes IPAddress.Parse throw FormatException. The empty
        /// predecessor caption inserts a new IP line at index 0.
        /// </summary>
        internal void UpdateIP(byte[] databytes)
        {
            if (databytes != null && databytes.Length != 0 && databytes[0] == (byte)'A') //65='A'
            {
                ipaddress = IPAddress.Parse(Encoding.Default.GetString(databytes.Skip(1).ToArray()));
                UpdateNodeChild(Properties.Resources.IPAddressCaption, ipaddress, null, String.Empty, null, null, 1);
            }
        }

        /// <summary>
        /// A new netmask line goes right after the IP address line, or first if that line is
        /// absent.
        /// </summary>
        internal void UpdateNM(byte[] databytes)
        {
            if (databytes != null && databytes.Length != 0 && databytes[0] == (byte)'A') //65='A'
            {
                netmask = IPAddress.Parse(Encoding.Default.GetString(databytes.Skip(1).ToArray()));
                UpdateNodeChild(Properties.Resources.NetmaskCaption, netmask, null, Properties.Resources.IPAddressCaption, null, null, 1);
            }
        }

        /// <summary>
        /// The gateway is shown but not stored; a new line goes after the netmask line.
        /// </summary>
        internal void UpdateGI(byte[] databytes)
        {
            if (databytes != null && databytes.Length != 0 && databytes[0] == (byte)'A') //65='A'
            {
                UpdateNodeChild(Properties.Resources.GatewayCaption, IPAddress.Parse(Encoding.Default.GetString(databytes.Skip(1).ToArray())), null, Properties.Resources.NetmaskCaption, null, null, 1);
            }
        }

        /// <summary>
        /// Only "0" and "1" map to No and Yes; anything else shows Unknown. A new line goes after
        /// the error status line.
        /// </summary>
        internal void UpdateDH(byte[] databytes)
        {
            if (databytes != null && databytes.Length != 0 && databytes[0] == (byte)'A') //65='A'
            {
                switch (Encoding.Default.GetString(databytes.Skip(1).ToArray()))
                {
                    case "0":
                        dhcp = NoYesStatus.No;
                        break;
                    case "1":
                        dhcp = NoYesStatus.Yes;
                        break;
                    default:
                        dhcp = NoYesStatus.Unknown;
                        break;
                }

                UpdateNodeChild(Properties.Resources.DHCPCaption, dhcp, Properties.Resources.NoYesStrings, Properties.Resources.ErrorStatusCaption, null, null, 1);
            }
        }

        /// <summary>
        /// The text after 'A' is stored and shown unchanged; a new line goes after the transport
        /// mode line.
        /// </summary>
        internal void UpdatePW(byte[] databytes)
        {
            if (databytes != null && databytes.Length != 0 && databytes[0] == (byte)'A') //65='A'
            {
                password = Encoding.Default.GetString(databytes.Skip(1).ToArray());
                UpdateNodeChild(Properties.Resources.PasswordCaption, password, null, Properties.Resources.TransportModeCaption, null, null, 1);
            }
        }

        /// <summary>
        /// A null reply shows Unknown and any status other than Success shows No; this update
        /// writes its line on every call.
        /// </summary>
        internal void UpdateIPAvailable(PingReply echo)
        {
            if (echo != null)
            {
                ipavailable = (echo.Status == IPStatus.Success) ? NoYesStatus.Yes : NoYesStatus.No;
            }
            else
            {
                ipavailable = NoYesStatus.Unknown;
            }
            UpdateNodeChild(Properties.Resources.IPAvailableCaption, ipavailable, Properties.Resources.NoYesStrings, Properties.Resources.GatewayCaption, null, null, 1);
        }

        /// <summary>
        /// The hub type comes only from the message type. status needs at least two bytes starting
        /// with 'A' to refresh the secure-connection line; otherwise that line keeps its previous
        /// value.
        /// </summary>
        internal void UpdateHubType(byte[] status, TCPMessageType type)
        {
            switch (type)
            {
                case TCPMessageType.OldHubResponse:
                    hubtype = HubType.CLE;
                    break;
                case TCPMessageType.HubResponse:
                    hubtype = HubType.CLEM;
                    break;
                default:
                    hubtype = HubType.Unknown;
                    break;
            }
            UpdateNodeChild(Properties.Resources.HubTypeCaption, hubtype, Properties.Resources.HubTypeStrings, Properties.Resources.IPAvailableCaption, null, null, 1);

            if (status != null && status.Length > 1 && status[0] == (byte)'A')
            {
                if (hubtype == HubType.CLE || hubtype == HubType.CLEM)
                {
                    // Bit 0x08 of the second byte decides: 0x0C gives Yes, 0x04 gives No.
                    if ((status[1] & 0x08) == 0x08)
                        secureconnection = NoYesStatus.Yes;
                    else
                        secureconnection = NoYesStatus.No;
                }
                else
                {
                    secureconnection = NoYesStatus.Unknown;
                }
                UpdateNodeChild(Properties.Resources.SecureConnectionCaption, secureconnection, Properties.Resources.NoYesStrings, Properties.Resources.HubTypeCaption, null, null, 1);
            }
        }

        /// <summary>
        /// Needs at least one byte after 'A', else the unknown-version string is shown. A new line
        /// goes directly after the hub type line, ahead of any secure-connection line.
        /// </summary>
        internal void UpdateVersion(byte[] data)
        {
            if (data != null && data.Length > 1 && data[0] == (byte)'A')
                version = Encoding.Default.GetString(data.Skip(1).ToArray());
            else
                version = Properties.Resources.UnknownString;
            UpdateNodeChild(Properties.Resources.VersionCaption, version, null, Properties.Resources.HubTypeCaption, null, null, 1);
        }

        /// <summary>
        /// Ensures a devices root line exists (its null value formats as empty, leaving caption
        /// plus space), then renames the device line for oldaddr or appends a new one. Example:
        /// oldaddr 3, newaddr 7 turns a line ending " 3" into the device caption followed by 7.
        /// </summary>
        internal void UpdateDeviceBusAddress(byte oldaddr, byte newaddr)
        {
            UpdateNodeChild(Properties.Resources.DevicesRootCaption, null, null, null, null, null, 4);

            TreeNode devicesnode = null;
            foreach (TreeNode n in node.Nodes)
            {
                // Compares the resource key set by GetResxNameByValue, not the caption text.
                if (n.Tag.ToString() == "DevicesRootCaption")
                {
                    devicesnode = n;
                    break;
                }
            }
            if (devicesnode != null)
            {
                // The old address after its space is the suffix, so 1 does not match 11; a new bus
                // address therefore replaces its old line instead of adding a second one.
                UpdateNodeChild(Properties.Resources.DeviceCaption, newaddr, null, null, devicesnode, " " + oldaddr.ToString(), 5);
            }
        }

        /// <summary>
        /// Searches pn's children, or the root when pn is null, for the first whose text starts
        /// with p and, when s is given, ends with s. The text is p, a space, and value, or when r
        /// is given the line of r at value's number: RunMode.Firmware is 1, so RunModeStrings'
        /// second line. A match is rewritten with image ii; otherwise a new node tagged with p's
        /// resource key is appended (pp null) or inserted after the first sibling starting with pp.
        /// </summary>
        private void UpdateNodeChild(string p, object value, string r = null, string pp = null, TreeNode pn = null, string s = null, int ii = 1)
        {
            TreeNode parentnode = pn;
            if (parentnode == null) parentnode = node;

            TreeNode replace = null;
            foreach (TreeNode n in parentnode.Nodes)
            {
                // Prefix matching requires that no caption begins another caption's line text.
                if (n.Text.StartsWith(p) && (s == null || n.Text.EndsWith(s)))
                {
                    replace = n;
                    break;
                }
            }
            // With r given, value must be an enum or int within r's line count, or the cast or
            // index throws.
            string txt = String.Format("{0} {1}", p, (r == null) ? value : r.Split(nlsa, StringSplitOptions.None)[(int)value]);
            if (replace == null)
            {
                if (pp == null)
                {
                    replace = new TreeNode(txt, ii, ii);
                    replace.Tag = GetResxNameByValue(p);
                    parentnode.Nodes.Add(replace);
                }
                else
                {
                    int afterindex = -1;
                    // An empty pp skips the search, so the node goes to index 0.
                    if (pp != String.Empty)
                    {
                        foreach (TreeNode n in parentnode.Nodes)
                        {
                            if (n.Text.StartsWith(pp))
                            {
                                afterindex = n.Index;
                                break;
                            }
                        }
                    }
                    replace = new TreeNode(txt, ii, ii);
                    replace.Tag = GetResxNameByValue(p);
                    // afterindex stays -1 when no sibling matches, so the insert index becomes 0.
                    parentnode.Nodes.Insert(afterindex + 1, replace);
                }
            }
            else
            {
                replace.Text = txt;
                // Only text and image change, so an existing line keeps its position and Tag.
                replace.ImageIndex = replace.SelectedImageIndex = ii;
            }
        }

        /// <summary>
        /// "0.2.3.10.11.255" becomes "0002030A0BFF"; a part that is not a number from 0 to 255
        /// makes byte.Parse throw.
        /// </summary>
        internal static string MacDotDecToHex(string dd)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string s in dd.Split(new char[] { '.' }))
            {
                sb.Append(byte.Parse(s).ToString("x2").ToUpper());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads exactly the first 12 hex characters in pairs: "0002030A0BFF" gives
        /// "0.2.3.10.11.255"; a shorter string throws from Substring.
        /// </summary>
        internal static string MacHexToDotDec(string hex)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 12; i += 2)
            {
                if (sb.Length > 0) sb.Append(".");
                sb.Append(Convert.ToByte(hex.Substring(i, 2), 16).ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the key of the first entry in the current culture's resource set, with parent
        /// fallback, whose value text equals value.
        /// </summary>
        internal static string GetResxNameByValue(string value)
        {
            var entry = Properties.Resources.ResourceManager
                .GetResourceSet(System.Threading.Thread.CurrentThread.CurrentCulture, true, true)
                .OfType<System.Collections.DictionaryEntry>()
                .FirstOrDefault(e => e.Value.ToString() == value);

            return entry.Key.ToString();
        }

        internal bool HasExcessPackets { get { return hasexcesspackets; } }

        public PhysicalAddress MacAddress { get { return macaddress; } }

        public UInt16 Port { get { return port; } }

        /// <summary>
        /// The setter changes only the field; the line is rewritten by the next UpdateEcho that
        /// sees a changed reply.
        /// </summary>
        internal TransportMode TransportMode
        {
            get { return transportmode; }
            set { transportmode = value; }
        }

        internal RunMode RunMode { get { return runmode; } }

        internal ProgrammingMode ProgrammingMode { get { return programmingmode; } }

        internal ErrorStatus ErrorStatus { get { return errorstatus; } }

        internal IPAddressStatus IPAddressStatus { get { return ipaddressstatus; } }

        internal DataConnectionStatus DataConnectionStatus { get { return dataconnectionstatus; } }

        internal BufferOverflowStatus NetToSerialOverflow { get { return nettoserialoverflow; } }

        internal BufferOverflowStatus SerialToNetOverflow { get { return serialtonetoverflow; } }

        internal string Owner { get { return owner; } }

        public string Name { get { return name; } }

        public System.Net.IPAddress IPAddress { get { return ipaddress; } }

        public System.Net.IPAddress Netmask { get { return netmask; } }

        internal NoYesStatus Dhcp { get { return dhcp; } }

        public string Password { get { return password; } }

        /// <summary>
        /// The setter changes only the field; the line changes on the next UpdateIPAvailable call.
        /// </summary>
        internal NoYesStatus IPAvailable
        {
            get { return ipavailable; }
            set { ipavailable = value; }
        }

        internal HubType HubType { get { return hubtype; } }

        internal NoYesStatus SecureConnection { get { return secureconnection; } }

        internal string Version { get { return version; } }

        /// <summary>
        /// Returns the same node the Update methods keep changing.
        /// </summary>
        internal TreeNode Node { get { return node; } }

    }
}
