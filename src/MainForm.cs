/*
 * Finds network hosts by broadcasting raw UDP commands through pdn and by TCP probing, then shows
 * each host as a tree node with its settings. It also writes edited settings back and searches a
 * host's bus for attached devices and chips, either to find them or to give them a new address.
 * Each protocol exchange is a chain of handler methods: a handler checks one reply, stores the
 * next handler in a shared delegate field (pu, pt, pp, pw, pf or cf) and sends the next command. A
 * worker thread meanwhile counts 100 ms ticks in a shared counter that each step handler resets to
 * 0, so the timeout applies per step; setting the counter to timeout - 1 ends the wait one tick
 * later. TCP bytes are gathered per socket and split into frames by LaunchProcessing or
 * ProcessReceived before they reach the current handler, and all UI work from those threads goes
 * through uicontext.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using SharpPcap;
using WinPcapDevice = SharpPcap.LibPcap.LibPcapLiveDevice;
using ProtocolType = System.Net.Sockets.ProtocolType;
using PacketDotNet;
using System.Drawing;
using System.Linq;
using System.Diagnostics;

namespace HardwareUtility
{
    /// <summary>
    /// One form holds all state for the scan, probe, write and bus-address operations. Each kind of
    /// operation is gated by its own AutoResetEvent, but they all share the timeout value and the
    /// dses list, and the device and chip searches both count in fcc.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Captured in the constructor on the UI thread. Send runs a callback there and blocks the
        /// caller until it finishes, while Post queues it and returns, so code that must see a UI
        /// change before it continues uses Send.
        /// </summary>
        private SynchronizationContext uicontext;
        /// <summary>
        /// Handler for the next expected broadcast reply. ProcessUDP hands every valid UDP frame to
        /// it, and null means broadcast replies are dropped. UDPScan and WriteDSData set it, and
        /// each chain step replaces it with the next one.
        /// </summary>
        private ProcessUdpPacketDelegate pu;
        /// <summary>
        /// Handler for the TCPStartMessagePump session that TCPConnectChain opens after the
        /// broadcast chain; TCPVersionChain clears it when the session is done.
        /// </summary>
        private ProcessTcpMessageDelegate pt;
        /// <summary>
        /// Current step of the device-address search. FindDevice reads a null value at the end of
        /// its wait as success, so every final step of that chain sets it to null.
        /// </summary>
        private ProcessTcpMessageDelegate pf;
        /// <summary>
        /// Current step of the probe started by ProbeIP. ProbeReceive reads it each time bytes
        /// arrive, so a swap takes effect for the next frame.
        /// </summary>
        private ProcessTcpMessageDelegate pp;
        /// <summary>
        /// Current step of a TCP settings write, read by WriteReceive for every frame.
        /// </summary>
        private ProcessTcpMessageDelegate pw;
        /// <summary>
        /// Current step of the chip search. As with pf, FindChip reads a null value at the end of
        /// its wait as success.
        /// </summary>
        private ProcessTcpMessageDelegate cf;
        /// <summary>
        /// Raw capture module: it raises OnGARP and OnUDP and sends the broadcast commands. It is
        /// switched off and on again after a network change.
        /// </summary>
        private PDNModule pdn;
        /// <summary>
        /// Listener on TCP port 3182 for events pushed by devices; events and errors go to
        /// ProcessOldEvent.
        /// </summary>
        private OldEventSink es;
        /// <summary>
        /// Created anew by each UDPScan. Cancelling it ends the scan waits and the connect poll in
        /// TCPTryConnect, which expects it to be set already.
        /// </summary>
        private CancellationTokenSource searchtoken;
        /// <summary>
        /// Created for each network-change debounce and cancelled only when the form closes.
        /// </summary>
        private CancellationTokenSource netchangetoken;
        /// <summary>
        /// Created for each write. It cancels the write watchdog and, through the ConnectTCP
        /// receive loop, ends the TCP write session.
        /// </summary>
        private CancellationTokenSource writetoken;
        /// <summary>
        /// Cancels the TCPStartMessagePump session. The pump notices only at its next receive
        /// completion. TCPVersionChain, a UDPScan timeout and CancelUpdate cancel it.
        /// </summary>
        private CancellationTokenSource tcprecvtoken;
        /// <summary>
        /// Every host shown in DeviceTree, each tied to its root node. Hosts are matched by MAC
        /// address, and the list is changed from worker threads as well as from the UI thread.
        /// </summary>
        private List<TibboDSInfo> dses = new List<TibboDSInfo>();
        /// <summary>
        /// Host that the broadcast chain in UDPScan is working on. The chain sets it to null when
        /// it finishes, so a non-null value after the wait means that host timed out.
        /// </summary>
        private TibboDSInfo updating;
        /// <summary>
        /// Host being written. It becomes null after the last command is sent or after the watchdog
        /// times out.
        /// </summary>
        private TibboDSInfo writing;
        /// <summary>
        /// Host found by the current probe. ProbeVersionChain sets it to null, so ProbeIP reads a
        /// non-null value after its wait as an unfinished probe.
        /// </summary>
        private TibboDSInfo probing;
        /// <summary>
        /// Queued setting commands, each made of 'S', a two-letter code and the value. WriteDSData
        /// frames them with a select and a login command before and 'E' after.
        /// </summary>
        private List<string> dswritedata = new List<string>();
        /// <summary>
        /// Index of the next dswritedata entry to send. WriteDSData sends entry 0 itself, so this
        /// starts at 1.
        /// </summary>
        private int writedsindex;
        /// <summary>
        /// True while a network change is being debounced; it is set and cleared on the UI thread.
        /// </summary>
        private bool netchanging;
        /// <summary>
        /// Serializes LaunchProcessing calls made from TCPMessagePumpCallback.
        /// </summary>
        private object tcprecvlock = new object();
        /// <summary>
        /// Guards nochiphost, which the FindChip worker writes and which FindChipProbeAddressChain
        /// clears on a receive thread.
        /// </summary>
        private object nchlock = new object();
        /// <summary>
        /// True while a device-address search or change runs. The buttons clear it to stop the
        /// worker, which checks it between attempts and in its wait loop.
        /// </summary>
        private bool devsearch;
        /// <summary>
        /// Set by the FindDevice worker when an attempt ends with pf null, which ends the address
        /// loop.
        /// </summary>
        private bool devaddchangeok;
        /// <summary>
        /// Selects change mode: one attempt at the old address that sends the new address, instead
        /// of a scan over addresses.
        /// </summary>
        private bool devchange;
        /// <summary>
        /// Chip counterpart of devsearch, checked by the FindChip worker between attempts and while
        /// it waits.
        /// </summary>
        private bool chipsearch;
        /// <summary>
        /// Chip counterpart of devchange: when true, a found chip gets the address from
        /// NewChipAddrUpDown and no scan follows.
        /// </summary>
        private bool chipchange;
        /// <summary>
        /// Chip counterpart of devaddchangeok: it is set when an attempt ends with cf null.
        /// </summary>
        private bool chipaddchangeok;
        /// <summary>
        /// Stays true until the host device in front of the chip answers in
        /// FindChipProbeAddressChain. If it is still true after an attempt, FindChip stops, because
        /// no host device answered.
        /// </summary>
        private bool nochiphost;
        /// <summary>
        /// Debounce counter for network changes, in 100 ms ticks. The wait ends at 100 ticks (10 s)
        /// with no new change event.
        /// </summary>
        private int ncc;
        /// <summary>
        /// Step counter for the broadcast chain in UDPScan. The scan thread adds 1 every 100 ms and
        /// stops at timeout, and each accepted reply resets it to 0.
        /// </summary>
        private int udc;
        /// <summary>
        /// Step counter for writes, counted by the watchdog thread that WriteDSData starts.
        /// </summary>
        private int wdc;
        /// <summary>
        /// Step counter shared by the device search and the chip search.
        /// </summary>
        private int fcc;
        /// <summary>
        /// Step counter for ProbeIP, reset by every probe step.
        /// </summary>
        private int pcc;
        /// <summary>
        /// Per-step wait in 100 ms ticks, ten times the seconds in TimeoutUpDown. The default 2 s
        /// gives 20 ticks, and the 1 to 120 s range gives 10 to 1200 ticks.
        /// </summary>
        private int timeout;
        private string[] newlinesplit = new string[] { Environment.NewLine };
        /// <summary>
        /// Each gate starts signalled: the first WaitOne passes and resets it, and later callers
        /// block until Set, so each kind of operation runs one at a time. This gate serializes
        /// UDPScan threads.
        /// </summary>
        private AutoResetEvent scanevent = new AutoResetEvent(true);
        /// <summary>
        /// Serializes AddDS, which can be called for several replies in quick succession.
        /// </summary>
        private AutoResetEvent adddsevent = new AutoResetEvent(true);
        /// <summary>
        /// Serializes WriteDSData. It is released once the write has started, not when it finishes,
        /// so the watchdog thread keeps running after it.
        /// </summary>
        private AutoResetEvent writeevent = new AutoResetEvent(true);
        /// <summary>
        /// Serializes the FindDevice worker threads; the worker releases it when it ends.
        /// </summary>
        private AutoResetEvent devfindevent = new AutoResetEvent(true);
        /// <summary>
        /// Serializes ProbeIP, which is called both from ARP events and from ConnectCLEBtn_Click.
        /// </summary>
        private AutoResetEvent probeevent = new AutoResetEvent(true);
        /// <summary>
        /// Serializes the FindChip worker threads; the worker releases it when it ends.
        /// </summary>
        private AutoResetEvent chipfindevent = new AutoResetEvent(true);

        private System.ComponentModel.IContainer components = null;
        private Button FindCLEBtn;
        private TreeView DeviceTree;
        private ImageList DevTreeImageList;
        private Button WriteCLEBtn;
        private Button ResetCLEBtn;
        private CheckBox PassiveSearchCheckBox;
        private NumericUpDown OldDevAddrUpDown;
        private NumericUpDown NewDevAddrUpDown;
        private Label label1;
        private Button FindDevBtn;
        private Button ChgDevAddrBtn;
        private ToolTip toolTip1;
        private System.Windows.Forms.Timer timer1;
        private NumericUpDown TimeoutUpDown;
        private Label label2;
        private NumericUpDown ProbePortUpDown;
        private Label label3;
        private Button ConnectCLEBtn;
        private Button SaveLogBtn;
        private SaveFileDialog SD;
        private Button FindChipBtn;
        private Button ChgChipAddrBtn;
        private Label label4;
        private NumericUpDown NewChipAddrUpDown;
        private NumericUpDown OldChipAddrUpDown;
        /// <summary>
        /// Target of Log. SaveLogBtn_Click also writes it to a file, and it is cleared by a new
        /// scan and by a network change.
        /// </summary>
        private RichTextBox LogTextBox;

        /// <summary>
        /// Must run on the UI thread, because it captures SynchronizationContext.Current for all
        /// later marshalling. Capture starts here, so OnGARP and OnUDP can fire before any button
        /// is pressed. ARP events are ignored while PassiveSearchCheckBox is off, and UDP replies
        /// are dropped while pu is still null.
        /// </summary>
        public MainForm()
        {
            uicontext = SynchronizationContext.Current;
            InitializeComponent();
            // Ticks of 100 ms: the default 2 s gives 20. TimeoutUpDown_ValueChanged keeps this
            // value current afterwards.
            timeout = (int)TimeoutUpDown.Value * 10;
            try
            {
                // If any step below throws, FindCLEBtn stays disabled, because the broadcast search
                // cannot work without the capture module.
                NetworkChange.NetworkAddressChanged += new NetworkAddressChangedEventHandler(this.OnNetworkChange);
                // pdn receives Log so that its own errors appear in the log box.
                pdn = new PDNModule(this.Log);
                pdn.OnGARP += new PDNModule.OnGARPEvent(ProcessARP);
                pdn.OnUDP += new PDNModule.OnUDPEvent(ProcessUDP);
                pdn.Active = true;
                es = new OldEventSink(Log);
                es.OnEvent += new OldEventSinkDelegate(ProcessOldEvent);
                // Listens on all local addresses for pushed events.
                es.Address = IPAddress.Any;
                es.Port = 3182;
                es.Active = true;
                this.FindCLEBtn.Enabled = true;
            }
            catch(Exception e)
            {
                Log("PDN init", e);
            }
        }

        /// <summary>
        /// Can be called from any thread: the text is appended inside a Post, so the caller never
        /// waits for the UI. The error is printed through its ToString, so a stack trace appears;
        /// with a null error both error parts are empty.
        /// </summary>
        internal void Log(string message, Exception error)
        {
            uicontext.Post((object a) =>
            {
                try
                {
                    // The arguments are given in the order message, error, error message, time,
                    // but the format string puts the time ({3}) first.
                    LogTextBox.AppendText(String.Format("{3}: {0} {1} {2}\n", message, error, error != null ? error.Message : String.Empty, DateTime.Now.ToLongTimeString()));
                    LogTextBox.ScrollToCaret();
                }
                catch(Exception e) { Debug.Print("MainForm Log() error: {0}", e.Message); }
            }, null);
        }

        /// <summary>
        /// Stops the search loops by clearing their flags and cancelling the tokens, then stops
        /// capture and event listening. All errors are swallowed so closing always goes ahead.
        /// Unsubscribing with new delegate instances works because delegates compare equal by
        /// target and method.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            try
            {
                devsearch = false;
                chipsearch = false;
                if (searchtoken != null) searchtoken.Cancel();
                if (netchangetoken != null) netchangetoken.Cancel();
                if (writetoken != null) writetoken.Cancel();
                pdn.Active = false;
                pdn.OnGARP -= new PDNModule.OnGARPEvent(ProcessARP);
                pdn.OnUDP -= new PDNModule.OnUDPEvent(ProcessUDP);
                NetworkChange.NetworkAddressChanged -= new NetworkAddressChangedEventHandler(this.OnNetworkChange);
                es.Active = false;
            }
            catch { }
        }

        /// <summary>
        /// Events from old devices on TCP 3182, and the sink's errors, which come with a null
        /// event.
        /// </summary>
        private void ProcessOldEvent(OldEvent evt, Exception error)
        {
            // Event bytes are shown as hyphen-separated hex, for example 01-A2-FF.
            if (evt != null) Log(String.Format("Событие от {0}: {1}", evt.SourceAddress, BitConverter.ToString(evt.Event)), null);
            else Log("Ошибка приёма событий", error);
        }

        /// <summary>
        /// Called by pdn's OnGARP event with an IP address. With passive search on, the address is
        /// probed on the calling thread, and the gate in ProbeIP makes overlapping calls wait their
        /// turn.
        /// </summary>
        private void ProcessARP(object sender, IPAddress addr)
        {
            try
            {
                if (PassiveSearchCheckBox.Checked)
                {
                    ProbeIP(addr);
                }
            }
            catch(Exception e) { Log("ProcessARP()", e); }
        }

        /// <summary>
        /// Connects to addr on the probe port and runs the probe chain X, GST, SVI, GIP, GNM, GGI,
        /// GDH, GPW, X, V, one command per reply, then waits until pcc reaches timeout. A reply
        /// from a host already in dses stops the chain at the first step, so nothing is added. A
        /// host whose chain stops partway keeps image 3 (DSRed.png).
        /// </summary>
        private void ProbeIP(IPAddress addr)
        {
            // One probe at a time. The gate is released at the end even after an error, because
            // the catch does not return.
            probeevent.WaitOne();
            try
            {
                CancellationTokenSource token = new CancellationTokenSource();
                // Cleared before connecting, so bytes that arrive before the first command reach
                // ProcessReceived with no handler and are consumed there.
                Interlocked.Exchange(ref pp, null);
                Socket sock = ConnectTCP(addr, (int)ProbePortUpDown.Value, token, ProbeReceive);
                if (sock != null)
                {
                    // Reset before the handler is installed and X is sent, so the first step gets
                    // a full timeout.
                    Interlocked.Exchange(ref pcc, 0);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeEchoChain));
                    // TCP commands to a host carry four zero bytes in front of the command text.
                    // The X reply is what ProbeEchoChain parses into a new host record.
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0X"));
                    // Ends only when pcc reaches timeout, and every accepted reply resets pcc, so
                    // the wait runs one timeout past the last reply. Even after a complete chain
                    // pcc is reset to 0, so the probe still waits a full timeout before closing.
                    while (!pcc.Equals(timeout))
                    {
                        if (token.IsCancellationRequested)
                        {
                            break;
                        }
                        Interlocked.Increment(ref pcc);
                        Thread.Sleep(100);
                    }
                    // The token is cancelled before Close, so the receive completion that follows
                    // sees the cancel and closes the socket without reading.
                    token.Cancel();
                    sock.Close();
                    // probing is non-null only if ProbeEchoChain added a host and
                    // ProbeVersionChain never ran.
                    if (probing != null)
                    {
                        uicontext.Send((object a) =>
                        {
                            try
                            {
                                // Image 3 is DSRed.png in DevTreeImageList.
                                probing.Node.ImageIndex = probing.Node.SelectedImageIndex = 3;
                            }
                            catch (Exception e)
                            {
                                Log("Ошибка ProbeIP(), установка индекса значка 3", e);
                            }
                        }, null);
                        Interlocked.Exchange(ref pp, null);
                        Interlocked.Exchange(ref probing, null);
                    }
                }
            }
            catch(Exception e) { Log("Ошибка ProbeIP()", e); }
            probeevent.Set();
        }

        /// <summary>
        /// First probe step: a hub reply that starts with 0x41 is parsed into a host record with
        /// InbandTCP transport. A host already listed under the same MAC is left alone and the
        /// chain stops there. A new host is shown with image 5 (DSGreen.png) and is asked for its
        /// status with GST.
        /// </summary>
        private void ProbeEchoChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                // The single | between the type checks is the non-short-circuit OR on bools; both
                // sides are evaluated and the result equals ||.
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    bool known = false;
                    TibboDSInfo ds = new TibboDSInfo(data, TransportMode.InbandTCP);
                    foreach (TibboDSInfo item in dses)
                    {
                        if (item.MacAddress.Equals(ds.MacAddress))
                        {
                            known = true;
                            break;
                        }
                    }
                    if (!known)
                    {
                        Log(String.Format("При зондировании найден CLE на IP-адресе {0}", ((IPEndPoint)s.RemoteEndPoint).Address), null);
                        dses.Add(ds);
                        // probing is set before the handler swap, so the later steps, which all
                        // write into probing, have a target.
                        Interlocked.Exchange(ref probing, ds);
                        ds.Node.ImageIndex = ds.Node.SelectedImageIndex = 5;
                        // Send rather than Post, so the node is in the tree before the next reply
                        // tries to change it.
                        uicontext.Send((object a) => DeviceTree.Nodes.Add(ds.Node), null);
                        Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeStatusChain));
                        s.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                    }
                }
            }
            catch(Exception e) { Log("Ошибка ProbeEchoChain()", e); }
        }

        /// <summary>
        /// Second step: any hub reply is taken as the status, with no 0x41 check. It goes to
        /// UpdateHubType together with its frame type, and SVI is sent next.
        /// </summary>
        private void ProbeStatusChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse)
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateHubType(data, type), null);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeSetValidIPChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0SVI"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeStatusChain()", e); }
        }

        /// <summary>
        /// Third step: it only waits for a 0x41 reply to SVI, stores nothing, and asks for the IP
        /// address with GIP.
        /// </summary>
        private void ProbeSetValidIPChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeIPChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0GIP"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeSetValidIPChain()", e); }
        }

        /// <summary>
        /// Stores the reply to GIP in probing and asks for the netmask with GNM.
        /// </summary>
        private void ProbeIPChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateIP(data), null);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeNetmaskChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0GNM"));
                }
            }
            catch (Exception e) { Log("Ошибка ProbeIPChain()", e); }
        }

        /// <summary>
        /// Stores the netmask reply and asks for the gateway with GGI.
        /// </summary>
        private void ProbeNetmaskChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateNM(data), null);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeGatewayChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0GGI"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeNetmaskChain()", e); }
        }

        /// <summary>
        /// Stores the gateway reply and asks for the DHCP setting with GDH.
        /// </summary>
        private void ProbeGatewayChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateGI(data), null);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeDHCPChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0GDH"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeGatewayChain()", e); }
        }

        /// <summary>
        /// Stores the DHCP reply and asks for the password with GPW.
        /// </summary>
        private void ProbeDHCPChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateDH(data), null);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbePasswordChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0GPW"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeDHCPChain()", e); }
        }

        /// <summary>
        /// Stores the password reply, pings the host and records the result. It then sends X again
        /// so that ProbeUpdateDSChain can refresh the echo data.
        /// </summary>
        private void ProbePasswordChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse)
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdatePW(data), null);
                    // The ping waits at most (timeout - 1) * 100 ms, for example 1900 ms when
                    // timeout is 20, one tick under the step budget. pcc is reset both before and
                    // after because the ping blocks this receive thread while the ProbeIP loop
                    // keeps counting.
                    PingReply reply = new Ping().Send(((IPEndPoint)s.RemoteEndPoint).Address, (timeout - 1) * 100);
                    uicontext.Send((object a) => probing.UpdateIPAvailable(reply), null);
                    Interlocked.Exchange(ref pcc, 0);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeUpdateDSChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0X"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbePasswordChain()", e); }
        }

        /// <summary>
        /// Refreshes the echo fields from the second X reply, pings again, and asks for the version
        /// with V.
        /// </summary>
        private void ProbeUpdateDSChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse)
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) => probing.UpdateEcho(data), null);
                    PingReply reply = new Ping().Send(((IPEndPoint)s.RemoteEndPoint).Address, (timeout - 1) * 100);
                    uicontext.Send((object a) => probing.UpdateIPAvailable(reply), null);
                    Interlocked.Exchange(ref pcc, 0);
                    Interlocked.Exchange(ref pp, new ProcessTcpMessageDelegate(ProbeVersionChain));
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0V"));
                }
            }
            catch(Exception e) { Log("Ошибка ProbeUpdateDSChain()", e); }
        }

        /// <summary>
        /// Last step: it stores the version and enables writing and resetting. Clearing probing
        /// tells ProbeIP that the probe finished, and clearing pp means later bytes on the socket
        /// reach no handler.
        /// </summary>
        private void ProbeVersionChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse)
                {
                    Interlocked.Exchange(ref pcc, 0);
                    uicontext.Send((object a) =>
                    {
                        probing.UpdateVersion(data);
                        // Overrides what UpdateIPAvailable set from the pings: a host that
                        // answered the whole TCP chain counts as reachable.
                        probing.IPAvailable = NoYesStatus.Yes;
                        WriteCLEBtn.Enabled = true;
                        ResetCLEBtn.Enabled = true;
                    }, null);
                    Interlocked.Exchange(ref probing, null);
                    Interlocked.Exchange(ref pp, null);
                    Interlocked.Exchange(ref pcc, 0);
                }
            } catch(Exception e) { Log("Ошибка ProbeVersionChain()", e); }
        }

        /// <summary>
        /// Receives each UDP frame that pdn passes on, checks the IPv4 header checksum and the UDP
        /// checksum, and hands valid frames to pu. The casts expect OnUDP to carry only IPv4 frames
        /// with a UDP payload.
        /// </summary>
        private void ProcessUDP(object sender, WinPcapDevice device, EthernetPacket data)
        {
            IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
            UdpPacket udp = (UdpPacket)ip.PayloadPacket;
            if (ip.ValidIPChecksum && udp.ValidUdpChecksum)
            {
                try
                {
                    if(pu != null) pu(data);
                }
                catch (Exception e) { Log("ProcessUDP()", e); }
            }
        }

        /// <summary>
        /// Scan handler: each reply to the broadcast X becomes a host record with OutbandUDP
        /// transport and a tree node. A second reply from the same MAC replaces the first and calls
        /// UpdateExcessPackets(true) on the new record; UDPScan later skips records whose
        /// HasExcessPackets is set.
        /// </summary>
        private void AddDS(EthernetPacket data)
        {
            adddsevent.WaitOne();
            try
            {
                bool dropped = false;
                foreach (TibboDSInfo ds in dses)
                {
                    if (ds.MacAddress.Equals(data.SourceHardwareAddress))
                    {
                        // Removing from dses inside the foreach works only because the loop breaks
                        // straight after, before the enumerator moves again.
                        uicontext.Send((object a) => DeviceTree.Nodes.Remove(ds.Node), null);
                        dses.Remove(ds);
                        dropped = true;
                        break;
                    }
                }
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                // Only the UDP payload goes into the record; the MAC match above uses the Ethernet
                // source address.
                Packet udp = ip.PayloadPacket;
                TibboDSInfo newds = new TibboDSInfo(udp.PayloadData, TransportMode.OutbandUDP);
                newds.UpdateExcessPackets(dropped);
                dses.Add(newds);
                uicontext.Send((object a) => DeviceTree.Nodes.Add(newds.Node), null);
            }
            catch (Exception e) { Log("Ошибка AddDS()", e); }
            adddsevent.Set();
        }

        /// <summary>
        /// Last broadcast step: a reply to X from the host being updated refreshes its echo data,
        /// then the host is pinged. A reachable host goes on to TCPConnectChain for its status and
        /// version. An unreachable host ends here: updating and pu are cleared and the UDPScan wait
        /// is ended.
        /// </summary>
        private void BroadcastUpdateDSChain(EthernetPacket data)
        {
            try
            {
                // Replies from other MACs are dropped here, whereas the earlier broadcast steps
                // take the first matching reply from any source.
                if (data.SourceHardwareAddress.Equals(updating.MacAddress))
                {
                    IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                    Packet udp = ip.PayloadPacket;
                    if ((udp.PayloadData.Length > 1) && (udp.PayloadData[0] == 0x41))
                    {
                        Interlocked.Exchange(ref udc, 0);
                        PingReply echo = null;
                        try
                        {
                            // A ping that throws leaves echo null, and UpdateIPAvailable receives
                            // it as it is.
                            echo = new Ping().Send(updating.IPAddress, (timeout - 1) * 100);
                        }
                        catch { }
                        // Reset again because the ping can use up to timeout - 1 ticks of the step
                        // budget.
                        Interlocked.Exchange(ref udc, 0);
                        uicontext.Send((object a) =>
                        {
                            try
                            {
                                updating.UpdateEcho(udp.PayloadData);
                                updating.UpdateIPAvailable(echo);
                                bool doblink = updating.IPAvailable == NoYesStatus.Yes;
                                // Blinks yellow (2) for 500 ms, then shows green (5) if the host
                                // is reachable or the plain icon (6) if not.
                                Blink(2, doblink ? 5 : 6, updating);
                                if (!doblink)
                                {
                                    Interlocked.Exchange(ref updating, null);
                                    // timeout - 1 lets the UDPScan loop make one more tick and
                                    // leave, so the next host starts without waiting.
                                    Interlocked.Exchange(ref udc, timeout - 1);
                                    Interlocked.Exchange(ref pu, null);
                                }
                                else
                                {
                                    // Runs inside the Send callback, so the TCP connect and its
                                    // polling run on the UI thread.
                                    TCPConnectChain();
                                }
                            }
                            catch (Exception e) { Log("Ошибка BroadcastUpdateDSChain(), обновление доступности IP", e); }
                        }, null);
                    }
                }
            }
            catch (Exception e) { Log("Ошибка BroadcastUpdateDSChain()", e); }
        }

        /// <summary>
        /// Routes a frame split off by LaunchProcessing to pt; with pt null the frame is dropped.
        /// </summary>
        private void ProcessTCP(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if(pt != null) pt(data, type, s);
            }
            catch (Exception e) { Log("Ошибка ProcessTCP()", e); }
        }

        /// <summary>
        /// Starts an asynchronous connect and polls Connected every 100 ms for up to timeout ticks
        /// (2 s when timeout is 20), returning the socket as soon as it is connected. On timeout or
        /// when the search is cancelled, the socket is closed and null is returned. searchtoken
        /// must be set before the call.
        /// </summary>
        private Socket TCPTryConnect(IPAddress a, int p)
        {
            try
            {
                Socket tcp = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // The callback only completes the connect and logs errors; the loop below reads
                // the result through Connected.
                IAsyncResult result = tcp.BeginConnect(a, p, (IAsyncResult r) =>
                {
                    try
                    {
                        ((Socket)r.AsyncState).EndConnect(r);
                    }
                    catch (Exception e) { Log("Ошибка TCPTryConnect(), обратный вызов BeginConnect()", e); }
                }, tcp);
                for (int j = 0; j < timeout ; j++)
                {
                    if (searchtoken.IsCancellationRequested) break;
                    if (tcp.Connected)
                    {
                        return tcp;
                    }
                    Thread.Sleep(100);
                }
                tcp.Close();
                return null;
            }
            catch(Exception e)
            {
                Log("Ошибка TCPTryConnect()", e);
                return null;
            }
        }

        /// <summary>
        /// Starts the first receive on sock with the current tcprecvtoken, and
        /// TCPMessagePumpCallback chains every later receive. tcprecvtoken must be created first,
        /// as TCPConnectChain does.
        /// </summary>
        private void TCPStartMessagePump(Socket sock)
        {
            try
            {
                TCPPumpAsyncState state = new TCPPumpAsyncState();
                state.Socket = sock;
                state.Token = tcprecvtoken.Token;
                state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(TCPMessagePumpCallback), state);
            }
            catch (Exception e) { Log("Ошибка TCPStartMessagePump()", e); }
        }

        /// <summary>
        /// Each completion parses what has arrived and then posts the next receive, so only one
        /// receive is pending at a time. A cancelled token or a zero-byte read, meaning the peer
        /// closed, ends the loop and closes the socket; in the cancelled case EndReceive is not
        /// called.
        /// </summary>
        private void TCPMessagePumpCallback(IAsyncResult r)
        {
            try
            {
                TCPPumpAsyncState state = (TCPPumpAsyncState)r.AsyncState;
                if (!state.Token.IsCancellationRequested)
                {
                    int bytes = state.Socket.EndReceive(r);
                    if (bytes > 0)
                    {
                        lock (tcprecvlock)
                        {
                            // Received keeps bytes across reads, so a frame split over two reads
                            // is parsed once both halves are in.
                            state.StockReceived(bytes);
                            // LaunchProcessing removes the frames it dispatches from Received;
                            // bytes it cannot parse yet stay there for the next read.
                            LaunchProcessing(ref state.Received, ref state.Socket);
                        }
                        state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, new AsyncCallback(TCPMessagePumpCallback), state);
                    }
                    else
                    {
                        state.Socket.Close();
                    }
                }
                else
                {
                    state.Socket.Close();
                }
            }
            catch (Exception e) { Log("Ошибка TCPMessagePumpCallback()", e); }
        }

        /// <summary>
        /// Splits the byte list into frames by their first byte and dispatches them through
        /// ProcessTCP. 0x00 starts an OldHubResponse marked by the OldHubResPref prefix; 0x41 and
        /// 0x43 frames carry a 16-bit length and must have a zero byte sum; 0x4e frames are
        /// consumed without dispatch. Any other byte starts an LBUS frame whose second byte is its
        /// length and which is checked by XOR. A dispatched frame is removed from the front of the
        /// list together with every byte before it.
        /// </summary>
        private void LaunchProcessing(ref List<byte> list, ref Socket sock)
        {
            int i = 0;
            int count = 0;
            try
            {
                // The first switch works out count, the frame length, and the second switch uses
                // it. count stays 0 when the length cannot be read yet, which leaves the frame
                // waiting.
                for (i = 0; i < list.Count; i++)
                {
                    count = 0;
                    byte[] pkt = null;
                    switch (list[i])
                    {
                        case 0x00:
                            try
                            {
                                // The prefix counts only if its first occurrence in the whole
                                // buffer is at i.
                                if (CommonMethods.ArrayIndexOf(list.ToArray(), CommonConstants.OldHubResPref) == i)
                                {
                                    // npkt is searched for in the bytes after the 4-byte prefix,
                                    // so it is an offset from i + 4.
                                    int npkt = CommonMethods.ArrayIndexOf(list.Skip(i + 4).ToArray(), CommonConstants.OldHubResPref);
                                    if (npkt != -1 && npkt != i)
                                    {
                                        count = npkt;
                                    }
                                    else
                                    {
                                        // With no later prefix the frame runs to the end of the
                                        // buffer.
                                        count = list.Count - i;
                                    }
                                }
                            }
                            catch (Exception e) { Log("Ошибка LaunchProcessing(), получение длины пакета, 2 портa", e); }
                            break;
                        case 0x41:
                        case 0x43:
                        case 0x4e:
                            try
                            {
                                // The length is the 16-bit value after the type byte, in the
                                // machine's byte order, plus 3 for the type byte and the two
                                // length bytes: 43 05 00 followed by five bytes gives count 8.
                                // With fewer than two bytes after i, ToUInt16 throws, the error is
                                // logged and count stays 0.
                                count = BitConverter.ToUInt16(list.ToArray(), i + 1) + 3;
                            }
                            catch (Exception e) { Log("Ошибка LaunchProcessing(), получение длины пакета, 1 порт", e); }
                            break;
                    }
                    switch (list[i])
                    {
                        case 0x00:
                            if (count > 4)
                            {
                                // The payload passed on is everything after the 4-byte prefix, up
                                // to the end of the buffer.
                                ProcessTCP(list.Skip(i + 4).ToArray(), TCPMessageType.OldHubResponse, sock);
                                // RemoveRange also drops any bytes before i that did not form a
                                // frame.
                                list.RemoveRange(0, i + count);
                                i = 0;
                            }
                            break;
                        case 0x41:
                            try
                            {
                                // Take returns fewer than count bytes if the frame has not fully
                                // arrived; the sum test then decides.
                                pkt = list.Skip(i).Take(count).ToArray();
                            }
                            catch (Exception e) { Log("Ошибка LaunchProcessing(), получение данных пакета по длине, case 0x41", e); }
                            if (count > 4 && pkt != null)
                            {
                                byte sum = 0;
                                // The byte sum wraps modulo 256, and a valid frame sums to 0. For
                                // example, 41 02 00 01 bc (count 2 + 3 = 5) adds up to 0x100,
                                // which wraps to 0.
                                foreach (byte item in pkt) sum += item;
                                if (sum == 0)
                                {
                                    // The payload starts 7 bytes in and leaves out the last byte,
                                    // the sum byte; ProcessReceived uses an offset of 3 for the
                                    // same frame type.
                                    ProcessTCP(pkt.Skip(7).Take(pkt.Length - 8).ToArray(), TCPMessageType.DeviceResponse, sock);
                                    list.RemoveRange(0, i + count);
                                    i = 0;
                                }
                            }
                            break;
                        case 0x43:
                            try
                            {
                                pkt = list.Skip(i).Take(count).ToArray();
                            }
                            catch (Exception e) { Log("Ошибка LaunchProcessing(), получение данных пакета по длине, case 0x43", e); }
                            if (count > 4 && pkt != null)
                            {
                                byte sum = 0;
                                foreach (byte item in pkt) sum += item;
                                if (sum == 0)
                                {
                                    // A 0x43 frame with length field 6 has count 9 and a one-byte
                                    // payload at index 7; that is how one-byte answers such as
                                    // 0x41 reach the chain steps.
                                    ProcessTCP(pkt.Skip(7).Take(pkt.Length - 8).ToArray(), TCPMessageType.HubResponse, sock);
                                    list.RemoveRange(0, i + count);
                                    i = 0;
                                }
                            }
                            break;
                        case 0x4e:
                            // 0x4e frames are removed without a sum check and without dispatch.
                            if (count > 4)
                            {
                                list.RemoveRange(0, i + count);
                                i = 0;
                            }
                            break;
                        default:
                            try
                            {
                                int length = 0;
                                try
                                {
                                    // The second byte is the frame length. If no second byte has
                                    // arrived, the read throws, length stays 0 and the frame
                                    // waits.
                                    length = list[i + 1];
                                }
                                catch { }
                                if (length > 0)
                                {
                                    try
                                    {
                                        pkt = list.Skip(i).Take(length).ToArray();
                                        length += 2;
                                    }
                                    catch { }
                                    // Only frames that pass the XOR checksum are dispatched;
                                    // otherwise the bytes stay and the scan goes on at the next
                                    // index.
                                    if (pkt != null && CommonMethods.XorCSValid(pkt))
                                    {
                                        ProcessTCP(pkt, TCPMessageType.OldDeviceResponse, sock);
                                        // Removes exactly the bytes taken, which can be fewer than
                                        // length if the buffer ended early.
                                        list.RemoveRange(0, i + pkt.Length);
                                        i = 0;
                                    }
                                }
                            }
                            catch (Exception e) { Log("Ошибка LaunchProcessing(), получение данных пакета LBUS по длине, 2 порта", e); }
                            break;
                    }
                }
            }
            catch (Exception e) { Log("Ошибка LaunchProcessing()", e); }
        }

        /// <summary>
        /// Opens the pump-based TCP session to the host in updating on its data port, then runs GST
        /// and V through TCPStatusChain and TCPVersionChain. It must run after the broadcast chain
        /// has set updating and while searchtoken is live. A cancelled search is turned into an
        /// exception, so it is only logged.
        /// </summary>
        private void TCPConnectChain()
        {
            try
            {
                Interlocked.Exchange(ref udc, 0);
                // Blink with no host argument falls back to updating.
                Blink(2, 5);
                // A new token for each session; TCPVersionChain, a UDPScan timeout or CancelUpdate
                // cancels it.
                tcprecvtoken = new CancellationTokenSource();
                Socket sock = TCPTryConnect(updating.IPAddress, updating.Port);
                if (searchtoken.IsCancellationRequested) throw new InvalidOperationException("Поиск отменён");
                if (sock != null)
                {
                    Interlocked.Exchange(ref udc, 0);
                    TCPStartMessagePump(sock);
                    // The handler is set after the pump starts but before GST goes out, so the
                    // reply finds it.
                    pt = TCPStatusChain;
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                }
            } catch(Exception e) { Log("Ошибка TCPGetInfo()", e); }
        }

        /// <summary>
        /// Accepts the GST reply when its first byte is 0x41, stores the hub type on the UI thread
        /// and asks for the version.
        /// </summary>
        private void TCPStatusChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (data != null && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref udc, 0);
                    Blink(2, 5);
                    uicontext.Send((object a) =>
                    {
                        updating.UpdateHubType(data, type);
                    }, null);
                    pt = TCPVersionChain;
                    s.Send(Encoding.Default.GetBytes("\0\0\0\0V"));
                }
            }
            catch (Exception e) { Log("Ошибка TCPStatusChain()", e); }
        }

        /// <summary>
        /// Final step: it stores the version and enables FindDevBtn. It then stops the pump and
        /// lets UDPScan move to the next host by clearing updating and setting udc to timeout - 1.
        /// </summary>
        private void TCPVersionChain(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (data != null && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref udc, 0);
                    Blink(2, 5);
                    uicontext.Send((object a) =>
                    {
                        updating.UpdateVersion(data);
                        FindDevBtn.Enabled = true;
                    }, null);
                    // The pump closes the socket at its next receive completion, not at this
                    // point.
                    if (tcprecvtoken != null) tcprecvtoken.Cancel();
                    Interlocked.Exchange(ref updating, null);
                    Interlocked.Exchange(ref udc, timeout - 1);
                    Interlocked.Exchange(ref pu, null);
                    Interlocked.Exchange(ref pt, null);
                }
            }
            catch (Exception e) { Log("Ошибка TCPVersionChain()", e); }
        }

        /// <summary>
        /// Blocking version of the address change, run on its own thread. It connects to the host's
        /// data port and runs GST, SVI and MSC, each followed by draining whatever else is
        /// readable. It then sends the LBUS set-address packet and reads one reply.
        /// </summary>
        private void TCPSetBusAddress(TibboDSInfo ds, byte oldaddr, byte newaddr)
        {
            new Thread(() =>
            {
                Socket sock = null;
                try
                {
                    sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    DateTime n = DateTime.Now;
                    sock.Connect(ds.IPAddress, ds.Port);
                    // Send and receive timeouts are three times the measured connect time, but at
                    // least 3000 ms: a 1500 ms connect gives 4500 ms.
                    int lat = (int)DateTime.Now.Subtract(n).TotalMilliseconds;
                    if (lat < 1000) lat = 1000;
                    sock.SendTimeout = sock.ReceiveTimeout = lat * 3;
                    byte[] buf = new byte[65535];
                    while (sock.Available > 0) sock.Receive(buf);
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                    sock.Receive(buf);
                    while (sock.Available > 0) sock.Receive(buf);
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0SVI"));
                    sock.Receive(buf);
                    while (sock.Available > 0) sock.Receive(buf);
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0MSC"));
                    sock.Receive(buf);
                    while (sock.Available > 0) sock.Receive(buf);
                    sock.Send(CommonMethods.MakeLBusPacket(new byte[] { oldaddr, 0x05, 0xfd, 0x00, newaddr }));
                    sock.Receive(buf);
                    // Only the first byte of the last reply is checked; 0x41 applies the new
                    // address to the host record.
                    if (buf[0] == 0x41)
                    {
                        uicontext.Send((object a) => ds.UpdateDeviceBusAddress(oldaddr, newaddr), null);
                    }
                    sock.Close();
                }
                catch(Exception e)
                {
                    Log("TCPSetBusAddress() thread", e);
                    // On failure the host's icon turns red (image 3).
                    if (sock != null)
                    {
                        sock.Close();
                        sock.Dispose();
                        uicontext.Send((object a) =>
                        {
                            ds.Node.ImageIndex = ds.Node.SelectedImageIndex = 3;
                        }, null);
                    }
                }
            }).Start();
        }

        /// <summary>
        /// Aborts a running scan from any thread. On the UI thread, and waiting for it, it cancels
        /// the pump and scan tokens, ends the UDPScan wait through udc, clears updating and
        /// restores the cursor.
        /// </summary>
        private void CancelUpdate()
        {
            uicontext.Send((object a) =>
            {
                if(tcprecvtoken != null) tcprecvtoken.Cancel();
                if(searchtoken != null) searchtoken.Cancel();
                Interlocked.Exchange(ref udc, timeout - 1);
                Interlocked.Exchange(ref updating, null);
                this.UseWaitCursor = false;
                Cursor = Cursors.Default;
            }, null);
        }

        /// <summary>
        /// Shows image idx on a host's node for 500 ms, then image ret, on its own thread so
        /// callers do not wait. The node is chosen when the thread starts: u if given, otherwise
        /// updating, otherwise writing; if none of them is set, nothing changes. The defaults are 5
        /// (DSGreen.png), then 6 (DS.png).
        /// </summary>
        private void Blink(int idx = 5, int ret = 6, TibboDSInfo u = null)
        {
            new Thread(() =>
            {
                try
                {
                    // The host is captured once, so both image changes go to the same node even if
                    // updating changes in between.
                    TibboDSInfo ds = u;
                    if (ds == null) ds = updating;
                    if (ds == null) ds = writing;
                    uicontext.Send((object a) =>
                    {
                        if (ds != null) ds.Node.ImageIndex = ds.Node.SelectedImageIndex = idx;
                    }, null);
                    Thread.Sleep(500);
                    uicontext.Send((object a) =>
                    {
                        if (ds != null) ds.Node.ImageIndex = ds.Node.SelectedImageIndex = ret;
                    }, null);
                } catch(Exception e) { Log("Ошибка Blink(), запускаемый поток", e); }
            }).Start();
        }

        /// <summary>
        /// First broadcast step after the W select command in UDPScan: a one-byte 0x41 reply moves
        /// on to login with L. No broadcast step before BroadcastUpdateDSChain checks which host
        /// answered.
        /// </summary>
        private void BroadcastSelectChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length == 1 && udp.PayloadData[0] == 0x41)
                {
                    Interlocked.Exchange(ref udc, 0);
                    Blink(2, 6);
                    pu = BroadcastLoginChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("L"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastSelectChain()", e); }
        }

        /// <summary>
        /// Second step: a one-byte 0x41 reply to L moves on to GIP.
        /// </summary>
        private void BroadcastLoginChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length == 1 && udp.PayloadData[0] == 0x41)
                {
                    Interlocked.Exchange(ref udc, 0);
                    Blink(2, 6);
                    pu = BroadcastIPChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("GIP"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastLoginChain()", e); }
        }

        /// <summary>
        /// Takes a longer 0x41 reply as the IP address of updating, then asks for the netmask. udc
        /// is reset inside the UI callback, so the reset happens only after UpdateIP succeeds.
        /// </summary>
        private void BroadcastIPChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length > 1 && udp.PayloadData[0] == 0x41)
                {
                    Blink(2, 6);
                    uicontext.Send((object a) =>
                    {
                        try
                        {
                            updating.UpdateIP(udp.PayloadData);
                            Interlocked.Exchange(ref udc, 0);
                        }
                        catch (Exception e) { Log("Ошибка BroadcastIPChain(), обновление IP", e); }
                    }, null);
                    pu = BroadcastNetmaskChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("GNM"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastIPChain()", e); }
        }

        /// <summary>
        /// Same pattern for the netmask, followed by GGI for the gateway.
        /// </summary>
        private void BroadcastNetmaskChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length > 1 && udp.PayloadData[0] == 0x41)
                {
                    Blink(2, 6);
                    uicontext.Send((object a) =>
                    {
                        try
                        {
                            updating.UpdateNM(udp.PayloadData);
                            Interlocked.Exchange(ref udc, 0);
                        }
                        catch (Exception e) { Log("Ошибка BroadcastNetmaskChain(), обновление маски", e); }
                    }, null);
                    pu = BroadcastGatewayChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("GGI"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastNetmaskChain()", e); }
        }

        /// <summary>
        /// Stores the gateway, followed by GDH for the DHCP setting.
        /// </summary>
        private void BroadcastGatewayChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length > 1 && udp.PayloadData[0] == 0x41)
                {
                    Blink(2, 6);
                    uicontext.Send((object a) =>
                    {
                        try
                        {
                            updating.UpdateGI(udp.PayloadData);
                            Interlocked.Exchange(ref udc, 0);
                        }
                        catch (Exception e) { Log("Ошибка BroadcastGatewayChain(), обновление шлюза", e); }
                    }, null);
                    pu = BroadcastDHCPChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("GDH"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastGatewayChain()", e); }
        }

        /// <summary>
        /// The DHCP reply must be exactly two bytes, 0x41 and then the value; GPW asks for the
        /// password next.
        /// </summary>
        private void BroadcastDHCPChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length == 2 && udp.PayloadData[0] == 0x41)
                {
                    Blink(2, 6);
                    uicontext.Send((object a) =>
                    {
                        try
                        {
                            updating.UpdateDH(udp.PayloadData);
                            Interlocked.Exchange(ref udc, 0);
                        }
                        catch (Exception e) { Log("Ошибка BroadcastDHCPChain(), обновление DHCP", e); }
                    }, null);
                    pu = BroadcastPasswordChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("GPW"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastDHCPChain()", e); }
        }

        /// <summary>
        /// Any non-empty 0x41 reply counts as the password. X is then broadcast again so that
        /// BroadcastUpdateDSChain can refresh the host's echo data.
        /// </summary>
        private void BroadcastPasswordChain(EthernetPacket data)
        {
            try
            {
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length != 0 && udp.PayloadData[0] == 0x41)
                {
                    Blink(2, 6);
                    uicontext.Send((object a) =>
                    {
                        try
                        {
                            updating.UpdatePW(udp.PayloadData);
                            Interlocked.Exchange(ref udc, 0);
                        }
                        catch (Exception e) { Log("Ошибка BroadcastPasswordChain(), обновление пароля", e); }
                    }, null);
                    pu = BroadcastUpdateDSChain;
                    pdn.TibboBroadcast(Encoding.Default.GetBytes("X"));
                }
            }
            catch(Exception e) { Log("Ошибка BroadcastPasswordChain()", e); }
        }

        /// <summary>
        /// Clears the log before each full scan.
        /// </summary>
        private void FindCLEBtn_Click(object sender, EventArgs e)
        {
            LogTextBox.ResetText();
            UDPScan();
        }

        /// <summary>
        /// Scan thread: broadcasts X to mac, or to all hosts when mac is null, and lets AddDS
        /// collect replies for one full timeout. Then, one host at a time, each matching host
        /// without excess replies goes through the broadcast chain W, L, GIP, GNM, GGI, GDH, GPW, X
        /// and the TCP follow-up. A null mac clears the tree and list first, while a given mac, as
        /// from ResetDSData, keeps the other hosts. A host whose chain stalls for one timeout is
        /// logged with the name of the waiting step and marked red.
        /// </summary>
        private void UDPScan(PhysicalAddress mac = null)
        {
            new Thread(() =>
            {
                scanevent.WaitOne();
                try
                {
                    // A new token for each scan; CancelUpdate and closing the form cancel it.
                    searchtoken = new CancellationTokenSource();
                    uicontext.Send((object a) =>
                    {
                        FindCLEBtn.Enabled = false;
                        if (mac == null)
                        {
                            DeviceTree.Nodes.Clear();
                            dses.Clear();
                        }
                        this.UseWaitCursor = true;
                        Cursor = Cursors.WaitCursor;
                    }, null);
                    // pu is set before X goes out, so no reply is missed.
                    pu = AddDS;
                    if (mac == null) mac = CommonConstants.BroadcastMAC;
                    try
                    {
                        pdn.TibboBroadcast(Encoding.Default.GetBytes("X"), mac);
                    } catch(Exception e) { Log("Ошибка UDPScan(), отправка запроса эхо", e); }
                    // The collection wait always runs the full timeout, for example 2 s, unless
                    // the search is cancelled; replies do not shorten it.
                    for (int i = 0; i < timeout; i++)
                    {
                        if (searchtoken.IsCancellationRequested)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    try
                    {
                        foreach (TibboDSInfo ds in dses)
                        {
                            // The single | on bools is a plain OR. In a broadcast scan every
                            // listed host qualifies; otherwise only the host with the given MAC
                            // does.
                            if (!ds.HasExcessPackets && (mac.Equals(CommonConstants.BroadcastMAC) | mac.Equals(ds.MacAddress)))
                            {
                                Interlocked.Exchange(ref updating, ds);
                                Interlocked.Exchange(ref udc, 0);
                                uicontext.Send((object a) =>
                                {
                                    try
                                    {
                                        updating.Node.ImageIndex = updating.Node.SelectedImageIndex = 6;
                                    } catch (Exception e) { Log("Ошибка UDPScan(), установка значка 6", e); }
                                }, null);
                                pu = BroadcastSelectChain;
                                // W followed by the MAC in the form MacHexToDotDec produces
                                // selects this host for the commands that follow.
                                pdn.TibboBroadcast(Encoding.Default.GetBytes("W" + TibboDSInfo.MacHexToDotDec(updating.MacAddress.ToString())));
                                // Each accepted reply resets udc, so a host gets one timeout per
                                // step. The chain's last step sets udc to timeout - 1, which ends
                                // the wait one tick later.
                                while (!udc.Equals(timeout))
                                {
                                    if (searchtoken.IsCancellationRequested)
                                    {
                                        break;
                                    }
                                    Interlocked.Increment(ref udc);
                                    Thread.Sleep(100);
                                }
                                if (updating != null)
                                {
                                    // pu.Method.Name names the step that was still waiting, for
                                    // example BroadcastIPChain if GIP got no answer.
                                    Log(string.Format("Тайм-аут при опросе адреса {0}, ожидающий метод - {1}()", TibboDSInfo.MacHexToDotDec(updating.MacAddress.ToString()), pu.Method.Name), null);
                                    uicontext.Send((object a) =>
                                    {
                                        try
                                        {
                                            updating.Node.ImageIndex = updating.Node.SelectedImageIndex = 3;
                                        } catch (Exception e) { Log("Ошибка UDPScan(), установка значка 3", e); }
                                    }, null);
                                    // Stops any TCP follow-up that may still be open for this
                                    // host.
                                    if (tcprecvtoken != null) tcprecvtoken.Cancel();
                                    Interlocked.Exchange(ref updating, null);
                                }
                            }
                        }
                        uicontext.Send((object a) =>
                        {
                            this.UseWaitCursor = false;
                            Cursor = Cursors.Default;
                            FindCLEBtn.Enabled = true;
                            // A finished scan enables write and reset, as a completed probe does.
                            WriteCLEBtn.Enabled = true;
                            ResetCLEBtn.Enabled = true;
                        }, null);
                    }
                    catch (Exception e)
                    {
                        Log("Ошибка UDPScan(), обновление обнаруженного", e);
                        uicontext.Send((object a) =>
                        {
                            this.UseWaitCursor = false;
                            Cursor = Cursors.Default;
                            FindCLEBtn.Enabled = true;
                        }, null);
                    }
                } catch(Exception e) { Log("Неожиданная ошибка UDPScan()", e); }
                scanevent.Set();
            }).Start();
        }

        /// <summary>
        /// Only left double-clicks open the editor; Enter in DeviceTree_KeyPress opens the same
        /// editor.
        /// </summary>
        private void DeviceTree_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                EditNode(e.Node);
            }
        }

        /// <summary>
        /// Opens the input dialog for the setting that node n shows, since its Tag holds the
        /// caption's resource name. The result is queued with PrepareSetting under a two-letter
        /// code and, if queued, shown in red. Root host nodes and other captions fall through to
        /// the default case and do nothing. Cancelling the dialog returns the old value, which is
        /// still queued and highlighted.
        /// </summary>
        private void EditNode(TreeNode n)
        {
            string nodename = n.Tag.ToString();
            string text = string.Empty;
            int value;
            switch (nodename)
            {
                case "NetmaskCaption":
                    text = GetSettingInput(nodename, typeof(IPAddress), GetNodeValue(n));
                    if (PrepareSetting("NM", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.NetmaskCaption, text));
                    break;
                case "GatewayCaption":
                    text = GetSettingInput(nodename, typeof(IPAddress), GetNodeValue(n));
                    if (PrepareSetting("GI", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.GatewayCaption, text));
                    break;
                case "NameCaption":
                    text = GetSettingInput(nodename, typeof(NameString), GetNodeValue(n));
                    if (PrepareSetting("DN", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.NameCaption, text));
                    break;
                case "DHCPCaption":
                    text = GetSettingInput(nodename, typeof(bool), GetNodeValue(n));
                    // The DHCP choice becomes a number from its position in the NoYesStrings
                    // resource lines minus 1: position 1 gives 0 and position 2 gives 1, while a
                    // text not in the list gives -2.
                    value = Array.IndexOf(Properties.Resources.NoYesStrings.Split(TibboDSInfo.nlsa, StringSplitOptions.None), text) - 1;
                    if (PrepareSetting("DH", value.ToString())) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.DHCPCaption, text));
                    break;
                case "MACCaption":
                    text = GetSettingInput(nodename, typeof(PhysicalAddress), GetNodeValue(n));
                    if (PrepareSetting("FE", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.MACCaption, text));
                    break;
                case "IPAddressCaption":
                    text = GetSettingInput(nodename, typeof(IPAddress), GetNodeValue(n));
                    if (PrepareSetting("IP", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.IPAddressCaption, text));
                    break;
                case "DataPortNumberCaption":
                    text = GetSettingInput(nodename, typeof(int), GetNodeValue(n));
                    if (PrepareSetting("PN", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.DataPortNumberCaption, text));
                    break;
                case "OwnerCaption":
                    text = GetSettingInput(nodename, typeof(NameString), GetNodeValue(n));
                    if (PrepareSetting("ON", text)) HighlightNode(n, String.Format("{0} {1}", Properties.Resources.OwnerCaption, text));
                    break;
                default:
                    break;
            }
        }

        private static string GetNodeValue(TreeNode n)
        {
            return n.Text.Split(new string[] { Properties.Resources.ResourceManager.GetString(n.Tag.ToString()) }, StringSplitOptions.RemoveEmptyEntries)[0].Substring(1);
        }

        /// <summary>
        /// Red text marks a node whose new value is queued but not written yet.
        /// </summary>
        private static void HighlightNode(TreeNode n, string newtext)
        {
            n.Text = newtext;
            n.ForeColor = Color.Red;
        }

        /// <summary>
        /// Shows SettingInputForm as a modal dialog titled with the resource text for c and returns
        /// the entered value. On any result other than OK it returns o, which is null when no old
        /// value was given, as in ConnectCLEBtn_Click.
        /// </summary>
        private string GetSettingInput(string c, Type t, string o = null, bool mask = false)
        {
            var input = new SettingInputForm();
            input.Text = Properties.Resources.ResourceManager.GetString(c);
            input.TargetType = t;
            input.OldValue = o;
            input.MaskInput = mask;
            string result = null;
            if (input.ShowDialog() == DialogResult.OK)
                result = input.Result;
            else
                result = o;
            return result;
        }

        private bool PrepareSetting(string p, string v)
        {
            try
            {
                if (v == null) throw new InvalidOperationException();
                var t = dswritedata.FirstOrDefault(item => item.StartsWith("S" + p));
                if (t != null)
                {
                    if (!dswritedata.Remove(t)) throw new InvalidOperationException();
                }
                dswritedata.Add("S" + p + v);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Confirmation is asked on the UI thread, and the write itself runs on a new thread.
        /// </summary>
        private void WriteCLEBtn_Click(object sender, EventArgs e)
        {
            if (AskConfirmation())
            {
                new Thread(() => WriteDSData()).Start();
            }
        }

        private bool AskConfirmation()
        {
            return MessageBox.Show("Вы уверены?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) == DialogResult.Yes;
        }

        /// <summary>
        /// Sends the queued settings to the host that owns the selected node. Over UDP (OutbandUDP)
        /// the list W, L, settings, E is broadcast one entry per 0x41 reply by WriteDSNext. Over
        /// TCP (InbandTCP) the list becomes SVI, settings, E on a connection to the probe port,
        /// driven by WriteDSTCPNext. A watchdog thread ends the write after one timeout without a
        /// reply and marks the host red.
        /// </summary>
        private void WriteDSData()
        {
            writeevent.WaitOne();
            try
            {
                TreeNode n = null;
                // The selection is read on the UI thread and then walked up to its root host node.
                uicontext.Send((object a) =>
                {
                    n = DeviceTree.SelectedNode;
                }, null);
                // Nothing happens if the queue is empty or nothing is selected.
                if (dswritedata.Count > 0 && n != null)
                {
                    while (n.Parent != null)
                    {
                        n = n.Parent;
                    }
                    foreach (TibboDSInfo item in dses)
                    {
                        if (item.Node.Equals(n) && (item.TransportMode == TransportMode.InbandTCP | item.TransportMode == TransportMode.OutbandUDP))
                        {
                            dswritedata.Insert(0, "L");
                            dswritedata.Insert(0, "W" + TibboDSInfo.MacHexToDotDec(item.MacAddress.ToString()));
                            dswritedata.Add("E");
                            // Entry 0 is sent just below, so the handlers continue at 1.
                            writedsindex = 1;
                            writetoken = new CancellationTokenSource();
                            Interlocked.Exchange(ref writing, item);
                            Interlocked.Exchange(ref wdc, 0);
                            Socket sock = null;
                            if (writing.TransportMode == TransportMode.OutbandUDP)
                            {
                                pu = WriteDSNext;
                                pdn.TibboBroadcast(Encoding.Default.GetBytes(dswritedata[0]));
                            }
                            else
                            {
                                pw = WriteDSTCPNext;
                                // Uses the probe port from ProbePortUpDown, not the host's data
                                // port; the receive loop hands frames to pw through WriteReceive.
                                sock = ConnectTCP(writing.IPAddress, (int)ProbePortUpDown.Value, writetoken, WriteReceive);
                                if (sock != null)
                                {
                                    dswritedata.RemoveRange(0, 2);
                                    dswritedata.Insert(0, "SVI");
                                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0" + dswritedata[0]));
                                }
                            }
                            new Thread(() =>
                            {
                                try
                                {
                                    // Watchdog: each handled reply resets wdc, and the final step
                                    // sets it to timeout - 1.
                                    while (!wdc.Equals(timeout))
                                    {
                                        if (writetoken.IsCancellationRequested)
                                        {
                                            break;
                                        }
                                        Interlocked.Increment(ref wdc);
                                        Thread.Sleep(100);
                                    }
                                    // writing is still set only if the sequence did not finish.
                                    if (writing != null)
                                    {
                                        if(writetoken != null) writetoken.Cancel();
                                        // Post, so the watchdog thread does not wait; the queue is
                                        // cleared in the same callback.
                                        uicontext.Post((object a) =>
                                        {
                                            writing.Node.ImageIndex = writing.Node.SelectedImageIndex = 3;
                                            Interlocked.Exchange(ref writing, null);
                                            dswritedata.Clear();
                                        }, null);
                                    }
                                } catch(Exception e) { Log("Ошибка WriteDSData(), запускаемый поток", e); }
                            }).Start();
                            // Only the first matching host is written.
                            break;
                        }
                    }
                }
            } catch(Exception e) { Log("Ошибка WriteDSData()", e); }
            // Released once the write is under way; the watchdog thread keeps running after this.
            writeevent.Set();
        }

        private void WriteDSNext(EthernetPacket data)
        {
            try
            {
                Blink(4, 6);
                IPv4Packet ip = (IPv4Packet)data.PayloadPacket;
                Packet udp = ip.PayloadPacket;
                if (udp.PayloadData.Length == 1 && udp.PayloadData[0] == 0x41)
                {
                    Interlocked.Exchange(ref wdc, 0);
                    pdn.TibboBroadcast(Encoding.Default.GetBytes(dswritedata[writedsindex]));
                    if (writedsindex < dswritedata.Count - 1)
                    {
                        writedsindex++;
                    }
                    else
                    {
                        Log(Properties.Resources.CLEWrittenString, null);
                        dswritedata.Clear();
                        uicontext.Send((object a) =>
                        {
                            DeviceTree.Nodes.Remove(writing.Node);
                            dses.Remove(writing);
                            Interlocked.Exchange(ref writing, null);
                            // timeout - 1 ends the watchdog at its next tick. writing is already
                            // null by then, so the watchdog does not mark the host red.
                            Interlocked.Exchange(ref wdc, timeout - 1);
                        }, null);
                    }
                }
            } catch(Exception e) { Log("Ошибка WriteDSNext()", e); }
        }

        /// <summary>
        /// TCP counterpart of WriteDSNext: each one-byte 0x41 reply sends the next entry with the
        /// four-zero-byte prefix. After E is sent, the host is removed, the watchdog is released
        /// and writetoken is cancelled, which closes the socket at the receive loop's next
        /// completion.
        /// </summary>
        private void WriteDSTCPNext(byte[] data, TCPMessageType type, Socket s)
        {
            try
            {
                if (data.Length == 1 && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref wdc, 0);
                    {
                        s.Send(Encoding.Default.GetBytes("\0\0\0\0" + dswritedata[writedsindex]));
                        if (writedsindex < dswritedata.Count - 1)
                        {
                            writedsindex++;
                        }
                        else
                        {
                            Log(Properties.Resources.CLEWrittenString, null);
                            uicontext.Send((object a) =>
                            {
                                DeviceTree.Nodes.Remove(writing.Node);
                                dses.Remove(writing);
                                Interlocked.Exchange(ref writing, null);
                                Interlocked.Exchange(ref wdc, timeout - 1);
                            }, null);
                            writetoken.Cancel();
                            dswritedata.Clear();
                        }
                    }
                }
            } catch(Exception e) { Log("Ошибка WriteDSTCPNext", e); }
        }

        private void ResetCLEBtn_Click(object sender, EventArgs e)
        {
            ResetDSData();
        }

        /// <summary>
        /// Discards pending edits and the selected host: it cancels a running write, clears the
        /// queue and removes the host's node and record. A host found over UDP is then scanned
        /// again by MAC, which brings it back with fresh values and leaves the other hosts in
        /// place; a probed host is only removed.
        /// </summary>
        private void ResetDSData()
        {
            try
            {
                if(writetoken != null) writetoken.Cancel();
                dswritedata.Clear();
                foreach (TibboDSInfo item in dses)
                {
                    if (DeviceTree.SelectedNode != null)
                    {
                        TreeNode n = DeviceTree.SelectedNode;
                        if (n != null) while (n.Parent != null)
                        {
                            n = n.Parent;
                        }
                        if (item.Node.Equals(n))
                        {
                            DeviceTree.Nodes.Remove(n);
                            // Removing inside the foreach is followed by break, so the enumerator
                            // does not advance afterwards.
                            dses.Remove(item);
                            if (item.TransportMode == TransportMode.OutbandUDP)
                            {
                                pu = AddDS;
                                UDPScan(item.MacAddress);
                            }
                            break;
                        }
                    }
                }
            } catch(Exception e) { Log("Ошибка ResetDSData()", e); }
        }

        /// <summary>
        /// While edits are queued, selection is locked to the host being edited: only its root node
        /// or its direct children can be selected, so the queue cannot be written to another host.
        /// The check looks only one level up, which matches the two-level tree of host nodes and
        /// setting nodes.
        /// </summary>
        private void DeviceTree_BeforeSelect(object sender, TreeViewCancelEventArgs e)
        {
            TreeNode n = null;
            if (DeviceTree.SelectedNode != null && dswritedata.Count > 0)
            {
                if (DeviceTree.SelectedNode.Parent == null) n = DeviceTree.SelectedNode; else n = DeviceTree.SelectedNode.Parent;
                if ((e.Node.Parent == null && !e.Node.Equals(n)) || (e.Node.Parent != null && !e.Node.Parent.Equals(n))) e.Cancel = true;
            }
        }

        /// <summary>
        /// Debounces network address changes. The first event disables the form and starts a thread
        /// that waits until 100 ticks (10 s) pass with no further event, because each later event
        /// only resets ncc to 0. Then any scan is cancelled, capture stops, the host list, tree and
        /// log are cleared, and after 1 s capture restarts and the form is enabled again.
        /// </summary>
        private void OnNetworkChange(object sender, EventArgs e)
        {
            try
            {
                if (!netchanging.Equals(true))
                {
                    // netchanging is set through Send, so the flag is already true before the
                    // counter is reset and the thread starts.
                    uicontext.Send((object a) =>
                    {
                        netchanging = true;
                        SetUIEnabled(false);
                    }, null);
                    Interlocked.Exchange(ref ncc, 0);
                    netchangetoken = new CancellationTokenSource();
                    new Thread(() =>
                    {
                        try
                        {
                            while (!ncc.Equals(100))
                            {
                                if (netchangetoken.IsCancellationRequested)
                                {
                                    break;
                                }
                                Interlocked.Increment(ref ncc);
                                Thread.Sleep(100);
                            }
                            if (!netchangetoken.IsCancellationRequested)
                            {
                                CancelUpdate();
                                pdn.Active = false;
                                dses.Clear();
                                uicontext.Send((object a) =>
                                {
                                    DeviceTree.Nodes.Clear();
                                    LogTextBox.ResetText();
                                }, null);
                                Thread.Sleep(1000);
                                pdn.Active = true;
                                uicontext.Send((object a) =>
                                {
                                    netchanging = false;
                                    SetUIEnabled(true);
                                }, null);
                            }
                        }
                        catch (Exception exc) { Log("NetworkChanged(), создаваемый поток", exc); }
                    }).Start();
                }
                else
                {
                    Interlocked.Exchange(ref ncc, 0);
                }
            }
            catch(Exception exc) { Log("NetworkChanged(), вызывающий поток", exc); }
        }

        /// <summary>
        /// Changes only the form's direct child controls, which here include every control, the
        /// tree and the log among them.
        /// </summary>
        private void SetUIEnabled(bool p)
        {
            foreach (Control item in Controls)
            {
                item.Enabled = p;
            }
        }

        /// <summary>
        /// Enter on a selected node opens the same editor as a double-click.
        /// </summary>
        private void DeviceTree_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (DeviceTree.SelectedNode != null && e.KeyChar == '\r')
            {
                EditNode(DeviceTree.SelectedNode);
            }
        }

        private void TimeoutUpDown_ValueChanged(object sender, EventArgs e)
        {
            // Keeps timeout in 100 ms ticks. The wait loops read timeout at every check, so a
            // change also applies to waits already running.
            timeout = (int)TimeoutUpDown.Value * 10;
        }

        /// <summary>
        /// Toggles a search over device addresses. A second click clears devsearch, which the
        /// worker sees at its next check, and restores the button text.
        /// </summary>
        private void FindDevBtn_Click(object sender, EventArgs e)
        {
            if (devsearch)
            {
                FindDevBtn.Text = Properties.Resources.DeviceAddressString;
                devsearch = false;
            }
            else
            {
                devsearch = true;
                devchange = false;
                FindDevice();
            }
        }

        /// <summary>
        /// Looks for a bus device behind the selected host, starting at the address in
        /// OldDevAddrUpDown. Each attempt opens a TCP session to the host's data port and runs SVI,
        /// MSC and GST polling, then an LBUS probe at that address. In search mode a timeout moves
        /// on to the next address, up to 255; in change mode (devchange) a single attempt also
        /// sends the address from NewDevAddrUpDown. Nothing runs unless the host's IP is marked
        /// reachable.
        /// </summary>
        private void FindDevice()
        {
            try
            {
                // With a single host and no selection, that host is selected automatically.
                if (DeviceTree.Nodes.Count == 1 && DeviceTree.SelectedNode == null) uicontext.Send((object a) => DeviceTree.SelectedNode = DeviceTree.Nodes[0], null);
                TreeNode n = DeviceTree.SelectedNode;
                if (n != null)
                {
                    while (n.Parent != null)
                    {
                        n = n.Parent;
                    }
                    // First throws if no record matches the node, and the outer catch logs it.
                    TibboDSInfo ds = dses.First(item => item.Node.Equals(n));
                    if (devchange) uicontext.Send((object a) => ChgDevAddrBtn.Text = Properties.Resources.CancelString, null); else uicontext.Send((object a) => FindDevBtn.Text = Properties.Resources.CancelString, null);
                    if (ds.IPAvailable == NoYesStatus.Yes)
                    {
                        new Thread(() =>
                        {
                            devfindevent.WaitOne();
                            // Reset for each run, so an earlier success does not stop this one.
                            devaddchangeok = false;
                            if (devsearch)
                            {
                                while (devsearch && !devaddchangeok)
                                {
                                    try
                                    {
                                        // Cleared before connecting, so bytes that arrive before
                                        // SVI is sent are consumed with no handler.
                                        pf = null;
                                        CancellationTokenSource cts = new CancellationTokenSource();
                                        // Connects to the host's data port, unlike ProbeIP and TCP
                                        // writes, which use the probe port.
                                        Socket sock = ConnectTCP(ds.IPAddress, ds.Port, cts, FindDeviceReceive);
                                        Log("Функция ConnectTCP() возвратила управление", null);
                                        if (sock != null)
                                        {
                                            Log("Сокет подключён", null);
                                            Interlocked.Exchange(ref fcc, 0);
                                            pf = FindDeviceSetValidIPChain;
                                            sock.Send(Encoding.Default.GetBytes("\0\0\0\0SVI"));
                                            // Each accepted reply resets fcc, and the final step
                                            // sets fcc to timeout - 1 and clears pf.
                                            while (!fcc.Equals(timeout))
                                            {
                                                if (cts.IsCancellationRequested || !devsearch)
                                                {
                                                    break;
                                                }
                                                Interlocked.Increment(ref fcc);
                                                Thread.Sleep(100);
                                            }
                                        }
                                        // Success is read from pf alone: the last step sets it to
                                        // null, and so does the probe step when it finds an
                                        // unknown device type.
                                        if (sock == null || pf != null)
                                        {
                                            pf = null;
                                            Log("Тайм-аут при изменении адреса устройства", null);
                                        }
                                        else
                                        {
                                            devaddchangeok = true;
                                            devsearch = false;
                                            if (devchange) Log("Адрес устройства изменён", null);
                                        }
                                        // The token is cancelled before Close, so the receive
                                        // completion closes the socket without reading.
                                        if (cts != null) cts.Cancel();
                                        sock.Close();
                                    }
                                    catch(Exception e) { Log("Ошибка FindDevice(), запускаемый поток", e); }
                                    // Only search mode moves to the next address; change mode, or
                                    // reaching Maximum, ends the loop after one attempt.
                                    if (OldDevAddrUpDown.Value < OldDevAddrUpDown.Maximum && devsearch && !devchange)
                                    {
                                        try
                                        {
                                            uicontext.Send((object a) =>
                                            {
                                                // The address is advanced on the UI thread, and the
                                                // next attempt and the chain steps read it back from
                                                // the control.
                                                OldDevAddrUpDown.Value++;
                                            }, null);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            try
                            {
                                if (devchange) uicontext.Send((object p) => ChgDevAddrBtn.Text = Properties.Resources.ChangeDeviceAddressString, null); else uicontext.Send((object p) => FindDevBtn.Text = Properties.Resources.DeviceAddressString, null);
                            } catch { }
                            // The flags are cleared here whether the search succeeded, failed or
                            // was stopped.
                            devchange = false;
                            devsearch = false;
                            devfindevent.Set();
                        }).Start();
                    }
                }
            }
            catch(Exception e) { Log("Ошибка FindDevice()", e); }
        }

        /// <summary>
        /// First search step: a one-byte 0x41 reply to SVI moves on to MSC.
        /// </summary>
        private void FindDeviceSetValidIPChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && data.Length == 1 && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref fcc, 0);
                    Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceSetWorkModeChain));
                    Log("Установка связи", null);
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0MSC"));
                }
            }
            catch(Exception e) { Log("Ошибка FindDeviceSetValidIPChain()", e); }
        }

        /// <summary>
        /// A one-byte 0x41 reply to MSC moves on to status polling with GST.
        /// </summary>
        private void FindDeviceSetWorkModeChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && data.Length == 1 && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref fcc, 0);
                    Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceModeChangeGetStatusChain));
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                }
            }
            catch(Exception e) { Log("Ошибка FindDeviceSetWorkModeChain()", e); }
        }

        /// <summary>
        /// Polls GST until the status has bit value 2 set in byte 1 and byte 2 equal to 2. It then
        /// sends the LBUS probe to the old address twice, 100 ms apart, the second time with an
        /// extra 0x00 byte. Each status reply resets fcc, so the polling does not time out while
        /// the host keeps answering.
        /// </summary>
        private void FindDeviceModeChangeGetStatusChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref fcc, 0);
                    // & on bools evaluates both sides. Data shorter than 3 bytes throws here, and
                    // the error is logged with the chain left at this step.
                    if ((data[1] & 2) == 2 & data[2] == 2)
                    {
                        Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceProbeAddressChain));
                        sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x04, 0x05, 0xfb }));
                        Thread.Sleep(100);
                        sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x04, 0x05, 0xfb, 0x00 }));
                    }
                    else
                    {
                        Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceModeChangeGetStatusChain));
                        sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                    }
                }
            }
            catch(Exception e) { Log("Ошибка FindDeviceModeChangeGetStatusChain()", e); }
        }

        /// <summary>
        /// Accepts a 6-byte device reply with a valid XOR checksum and reads the device type from
        /// byte 3. For a known type, search mode finishes here and change mode sends the
        /// set-address packet; for ValidTypes that packet has an extra 0x00 before the new address,
        /// and for OldTypes1 it does not. An unknown type is logged and also finishes the chain.
        /// </summary>
        private void FindDeviceProbeAddressChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.DeviceResponse | type == TCPMessageType.OldDeviceResponse)
                   && data.Length == 6 && CommonMethods.XorCSValid(data))
                {
                    if (CommonMethods.ArrayIndexOf(CommonConstants.ValidTypes, data.Skip(3).Take(1).ToArray()) > -1 | CommonMethods.ArrayIndexOf(CommonConstants.OldTypes1, data.Skip(3).Take(1).ToArray()) > -1)
                    {
                        if(CommonMethods.ArrayIndexOf(CommonConstants.ValidTypes, data.Skip(3).Take(1).ToArray()) > -1)
                        {
                            // The firmware number is bytes 0 and 1 read big-endian, so 01 02 gives
                            // 258; byte 4 is shown in brackets after the type.
                            Log(string.Format("Найдено новое устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                            Interlocked.Exchange(ref fcc, 0);
                            if (devchange)
                            {
                                Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceSetAddressChain));
                                sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x05, 0xfd, 0x00, (byte)NewDevAddrUpDown.Value }));
                            }
                            else
                            {
                                Interlocked.Exchange(ref pf, null);
                                // Ends the FindDevice wait one tick later with pf null, which the
                                // worker reads as success.
                                Interlocked.Exchange(ref fcc, timeout - 1);
                            }
                        }
                        if(CommonMethods.ArrayIndexOf(CommonConstants.OldTypes1, data.Skip(3).Take(1).ToArray()) > -1)
                        {
                            Log(string.Format("Найдено старое устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                            Interlocked.Exchange(ref fcc, 0);
                            if (devchange)
                            {
                                Interlocked.Exchange(ref pf, new ProcessTcpMessageDelegate(FindDeviceSetAddressChain));
                                sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x05, 0xfd, (byte)NewDevAddrUpDown.Value }));
                            }
                            else
                            {
                                Interlocked.Exchange(ref pf, null);
                                Interlocked.Exchange(ref fcc, timeout - 1);
                            }
                        }
                    }
                    else
                    {
                        Log(string.Format("Найдено неизвестное устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                        Interlocked.Exchange(ref fcc, 0);
                        Interlocked.Exchange(ref pf, null);
                        Interlocked.Exchange(ref fcc, timeout - 1);
                    }
                }
            }
            catch (Exception e) { Log("Ошибка FindDeviceProbeAddressChain()", e); }
        }

        /// <summary>
        /// Takes either a one-byte device reply or a 4-byte old-style reply of four equal bytes as
        /// confirmation, and finishes the chain.
        /// </summary>
        private void FindDeviceSetAddressChain(byte[] data, TCPMessageType type, Socket sock)
        {
            Debug.Print(BitConverter.ToString(data));
            try
            {
                if (((type == TCPMessageType.DeviceResponse | type == TCPMessageType.OldDeviceResponse) && data.Length == 1)
                   | (type == TCPMessageType.OldDeviceResponse && data.Length == 4 &&
                   data[0] == data[1] && data[1] == data[2] && data[2] == data[3]))
                {
                    Interlocked.Exchange(ref pf, null);
                    Interlocked.Exchange(ref fcc, timeout - 1);
                }
            } catch(Exception e) { Log("Ошибка FindDeviceSetAddressChain()", e); }
        }

        /// <summary>
        /// Chip counterpart of FindDevice. Each attempt runs the same SVI, MSC and GST steps,
        /// probes the host device at OldDevAddrUpDown and then the chip at OldChipAddrUpDown.
        /// Search mode steps the chip address up to 63, and change mode makes one attempt that
        /// writes the address from NewChipAddrUpDown. It shares fcc with FindDevice, and
        /// FindChipBtn_Click will not start it while a device search runs.
        /// </summary>
        private void FindChip()
        {
            try
            {
                if (DeviceTree.Nodes.Count == 1 && DeviceTree.SelectedNode == null) uicontext.Send((object a) => DeviceTree.SelectedNode = DeviceTree.Nodes[0], null);
                TreeNode n = DeviceTree.SelectedNode;
                if (n != null)
                {
                    while (n.Parent != null)
                    {
                        n = n.Parent;
                    }
                    TibboDSInfo ds = dses.First(item => item.Node.Equals(n));
                    if (chipchange) uicontext.Send((object a) => ChgChipAddrBtn.Text = Properties.Resources.CancelString, null); else uicontext.Send((object a) => FindChipBtn.Text = Properties.Resources.CancelString, null);
                    if (ds.IPAvailable == NoYesStatus.Yes)
                    {
                        new Thread(() =>
                        {
                            chipfindevent.WaitOne();
                            chipaddchangeok = false;
                            lock (nchlock)
                            {
                                // Set once per run and cleared only by FindChipProbeAddressChain,
                                // so the stop below applies only until the host device has
                                // answered once.
                                nochiphost = true;
                            }
                            if (chipsearch)
                            {
                                while (chipsearch && !chipaddchangeok)
                                {
                                    try
                                    {
                                        cf = null;
                                        CancellationTokenSource cts = new CancellationTokenSource();
                                        Socket sock = ConnectTCP(ds.IPAddress, ds.Port, cts, FindChipReceive);
                                        Log("Функция ConnectTCP() возвратила управление", null);
                                        if (sock != null)
                                        {
                                            Log("Сокет подключён", null);
                                            Interlocked.Exchange(ref fcc, 0);
                                            cf = FindChipSetValidIPChain;
                                            sock.Send(Encoding.Default.GetBytes("\0\0\0\0SVI"));
                                            while (!fcc.Equals(timeout))
                                            {
                                                if (cts.IsCancellationRequested || !chipsearch)
                                                {
                                                    break;
                                                }
                                                Interlocked.Increment(ref fcc);
                                                Thread.Sleep(100);
                                            }
                                        }
                                        if (sock == null || cf != null)
                                        {
                                            cf = null;
                                            Log("Тайм-аут при поиске микрочипа", null);
                                        }
                                        else
                                        {
                                            chipaddchangeok = true;
                                            chipsearch = false;
                                            if (chipchange) Log("Адрес микрочипа изменён", null);
                                        }
                                        if (cts != null) cts.Cancel();
                                        sock.Close();
                                        // No host device answered, so the run ends without trying
                                        // further chip addresses.
                                        if (nochiphost)
                                        {
                                            Log("Устройство не найдено", null);
                                            break;
                                        }
                                    }
                                    catch(Exception e) { Log("Ошибка FindChip(), запускаемый поток", e); }
                                    if (OldChipAddrUpDown.Value < OldChipAddrUpDown.Maximum && chipsearch && !chipchange)
                                    {
                                        try
                                        {
                                            uicontext.Send((object a) =>
                                            {
                                                OldChipAddrUpDown.Value++;
                                            }, null);
                                        }
                                        catch { }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                            }
                            try
                            {
                                if (chipchange) uicontext.Send((object p) => ChgChipAddrBtn.Text = Properties.Resources.ChangeDeviceAddressString, null); else uicontext.Send((object p) => FindChipBtn.Text = Properties.Resources.ChipAddressString, null);
                            } catch { }
                            chipchange = false;
                            chipsearch = false;
                            chipfindevent.Set();
                        }).Start();
                    }
                }
            }
            catch(Exception e) { Log("Ошибка FindChip()", e); }
        }

        /// <summary>
        /// A one-byte 0x41 reply to SVI moves on to MSC, as in the device search.
        /// </summary>
        private void FindChipSetValidIPChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && data.Length == 1 && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref fcc, 0);
                    Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipSetWorkModeChain));
                    Log("Установка связи", null);
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0MSC"));
                }
            }
            catch(Exception e) { Log("Ошибка FindChipSetValidIPChain()", e); }
        }

        /// <summary>
        /// A one-byte 0x41 reply to MSC moves on to status polling with GST.
        /// </summary>
        private void FindChipSetWorkModeChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && data.Length == 1 && data[0] == 0x41)
                {
                    Interlocked.Exchange(ref fcc, 0);
                    Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipModeChangeGetStatusChain));
                    sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                }
            }
            catch(Exception e) { Log("Ошибка FindChipSetWorkModeChain()", e); }
        }

        /// <summary>
        /// Same status polling as the device search. The LBUS probe goes to the device address in
        /// OldDevAddrUpDown, not to a chip address.
        /// </summary>
        private void FindChipModeChangeGetStatusChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.HubResponse | type == TCPMessageType.OldHubResponse) && (data[0] == 0x41))
                {
                    Interlocked.Exchange(ref fcc, 0);
                    if ((data[1] & 2) == 2 & data[2] == 2)
                    {
                        Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipProbeAddressChain));
                        sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x04, 0x05, 0xfb }));
                        Thread.Sleep(100);
                        sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x04, 0x05, 0xfb, 0x00 }));
                    }
                    else
                    {
                        Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipModeChangeGetStatusChain));
                        sock.Send(Encoding.Default.GetBytes("\0\0\0\0GST"));
                    }
                }
            }
            catch(Exception e) { Log("Ошибка FindChipModeChangeGetStatusChain()", e); }
        }

        /// <summary>
        /// When the host device at OldDevAddrUpDown answers with a known type, the chip probe for
        /// OldChipAddrUpDown is sent and nochiphost is cleared. The device is logged only the first
        /// time in a run. An unknown device type ends the chain with cf null, which FindChip counts
        /// as success.
        /// </summary>
        private void FindChipProbeAddressChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if ((type == TCPMessageType.DeviceResponse | type == TCPMessageType.OldDeviceResponse)
                   && data.Length == 6 && CommonMethods.XorCSValid(data))
                {
                    if (CommonMethods.ArrayIndexOf(CommonConstants.ValidTypes, data.Skip(3).Take(1).ToArray()) > -1 | CommonMethods.ArrayIndexOf(CommonConstants.OldTypes1, data.Skip(3).Take(1).ToArray()) > -1)
                    {
                        if(CommonMethods.ArrayIndexOf(CommonConstants.ValidTypes, data.Skip(3).Take(1).ToArray()) > -1)
                        {
                            if (nochiphost)
                            {
                                Log(string.Format("Найдено новое устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                            }
                            Interlocked.Exchange(ref fcc, 0);
                            Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipProbeChipChain));
                            // Chip probe: the device address, then 0x3e, then the chip address.
                            sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x3e, (byte)OldChipAddrUpDown.Value }));
                        }
                        if(CommonMethods.ArrayIndexOf(CommonConstants.OldTypes1, data.Skip(3).Take(1).ToArray()) > -1)
                        {
                            if (nochiphost)
                            {
                                Log(string.Format("Найдено старое устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                            }
                            Interlocked.Exchange(ref fcc, 0);
                            Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipProbeChipChain));
                            sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x3e, (byte)OldChipAddrUpDown.Value }));
                        }
                        lock (nchlock)
                        {
                            nochiphost = false;
                        }
                    }
                    else
                    {
                        Log(string.Format("Найдено неизвестное устройство типа 0x{0} (0x{2}), прошивка {1}", data[3].ToString("x2"), BitConverter.ToUInt16(data.Take(2).Reverse().ToArray(), 0), data[4].ToString("x2")), null);
                        Interlocked.Exchange(ref fcc, 0);
                        Interlocked.Exchange(ref cf, null);
                        Interlocked.Exchange(ref fcc, timeout - 1);
                    }
                }
            } catch(Exception e) { Log("Ошибка FindChipProbeAddressChain()", e); }
        }

        /// <summary>
        /// Accepts the chip reply either on its own as 2 bytes with a valid XOR, or joined to the
        /// preceding 6-byte device reply as 8 bytes, with each part checked separately. The
        /// reported byte is byte 0 or byte 6, and a value of 0x80 there is not accepted, so the
        /// wait runs out and search mode moves on to the next chip address. In change mode the 0x3f
        /// command and then the 0x3d command with the new address are sent.
        /// </summary>
        private void FindChipProbeChipChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                if(type == TCPMessageType.DeviceResponse | type == TCPMessageType.OldDeviceResponse)
                {
                    if ((data.Length == 2 && CommonMethods.XorCSValid(data) && data[0] != 0x80) ||
                       (data.Length == 8 && CommonMethods.XorCSValid(data.Take(6).ToArray()) && 
                       CommonMethods.XorCSValid(data.Skip(6).Take(2).ToArray()) && 
                       data[6] != 0x80))
                    {
                        Log(string.Format("Найден микрочип с паспортом 0x{0}", data.Length == 2 ? data[0].ToString("x2") : data[6].ToString("x2")), null);
                        Interlocked.Exchange(ref fcc, 0);
                        if (chipchange)
                        {
                            Interlocked.Exchange(ref cf, new ProcessTcpMessageDelegate(FindChipSetAddressChain));
                            sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x3f, (byte)OldChipAddrUpDown.Value }));
                            sock.Send(CommonMethods.MakeLBusPacket(new byte[] { (byte)OldDevAddrUpDown.Value, 0x3d, (byte)OldChipAddrUpDown.Value, (byte)NewChipAddrUpDown.Value }));
                        }
                        else
                        {
                            Interlocked.Exchange(ref cf, null);
                            Interlocked.Exchange(ref fcc, timeout - 1);
                        }
                    }
                }
            } catch(Exception e) { Log("Ошибка FindChipProbeChipChain()", e); }
        }

        /// <summary>
        /// Any reply resets fcc before it is checked. Confirmation is 2 equal bytes, 4 equal bytes,
        /// or a 10-byte buffer whose bytes 6 to 9 are equal; the chain then finishes.
        /// </summary>
        private void FindChipSetAddressChain(byte[] data, TCPMessageType type, Socket sock)
        {
            try
            {
                Interlocked.Exchange(ref fcc, 0);
                if ((type == TCPMessageType.DeviceResponse | type == TCPMessageType.OldDeviceResponse) &&
                    ((data.Length == 2 && data[0] == data[1]) ||
                    (data.Length == 4 && data[0] == data[1] && data[1] == data[2] && data[2] == data[3]) ||
                    (data.Length == 10 && data[6] == data[7] && data[7] == data[8] && data[8] == data[9])))
                {
                    Interlocked.Exchange(ref cf, null);
                    Interlocked.Exchange(ref fcc, timeout - 1);
                }
            } catch(Exception e) { Log("Ошибка FindDeviceSetAddressChain()", e); }
        }

        /// <summary>
        /// Frame splitter for ConnectTCP sessions that passes frames to pd. It follows
        /// LaunchProcessing except that a 0x00 frame with no later prefix takes the whole buffer,
        /// 0x41 payloads start 3 bytes in, 0x4e frames are removed only when their byte sum is 0,
        /// and a lone byte of another value is passed on as a one-byte OldDeviceResponse. With pd
        /// null, frames are still removed, so bytes that arrive before a chain step is set are
        /// discarded.
        /// </summary>
        private void ProcessReceived(ProcessTcpMessageDelegate pd, ref List<byte> list, ref Socket sock)
        {
            int i = 0;
            int count = 0;
            try
            {
                for (i = 0; i < list.Count; i++)
                {
                    count = 0;
                    byte[] pkt = null;
                    switch (list[i])
                    {
                        case 0x00:
                            try
                            {
                                if (CommonMethods.ArrayIndexOf(list.ToArray(), CommonConstants.OldHubResPref) == i)
                                {
                                    int npkt = CommonMethods.ArrayIndexOf(list.Skip(i + 4).ToArray(), CommonConstants.OldHubResPref);
                                    if (npkt != -1 && npkt != i)
                                    {
                                        count = npkt;
                                    }
                                    else
                                    {
                                        // Here count is the whole list length, so the RemoveRange
                                        // below is clamped to what is left.
                                        count = list.Count;
                                    }
                                }
                            } catch(Exception e) { Log("Ошибка FindDevice(), получение длины пакета, 2 портa", e); }
                            break;
                        case 0x41:
                        case 0x43:
                        case 0x4e:
                            try
                            {
                                count = BitConverter.ToUInt16(list.ToArray(), i + 1) + 3;
                            } catch(Exception e) { Log("Ошибка FindDevice(), получение длины пакета, 1 порт", e); }
                            break;
                        default:
                            try
                            {
                                // Any other first byte gets count equal to the whole buffer, so
                                // when such a frame starts the buffer, dispatching it clears the
                                // entire list.
                                count = list.Count;
                            }
                            catch (Exception e) { Log("Ошибка FindDevice(), получение длины пакета, 2 портa", e); }
                            break;
                    }
                    switch (list[i])
                    {
                        case 0x00:
                            if (count > 4)
                            {
                                if (pd != null) pd(list.Skip(i + 4).ToArray(), TCPMessageType.OldHubResponse, sock);
                                // Clamped to list.Count because count can be larger than what
                                // remains after i.
                                list.RemoveRange(0, i + count <= list.Count ? i + count : list.Count);
                                i = 0;
                            }
                            break;
                        case 0x41:
                            try
                            {
                                pkt = list.Skip(i).Take(count).ToArray();
                            }
                            catch (Exception e) { Log("Ошибка FindDevice(), получение данных пакета по длине, case 0x41", e); }
                            if (count > 4 && pkt != null)
                            {
                                byte sum = 0;
                                foreach (byte item in pkt) sum += item;
                                if (sum == 0)
                                {
                                    // A 0x41 frame with length field 7 is 10 bytes (type, two
                                    // length bytes, six payload bytes and a sum byte), which gives
                                    // the 6-byte replies that FindDeviceProbeAddressChain expects.
                                    if (pd != null) pd(pkt.Skip(3).Take(pkt.Length - 4).ToArray(), TCPMessageType.DeviceResponse, sock);
                                    list.RemoveRange(0, i + count);
                                    i = 0;
                                }
                            }
                            break;
                        case 0x43:
                            try
                            {
                                pkt = list.Skip(i).Take(count).ToArray();
                            }
                            catch (Exception e) { Log("Ошибка FindDevice(), получение данных пакета по длине, case 0x43", e); }
                            if (count > 4 && pkt != null)
                            {
                                byte sum = 0;
                                foreach (byte item in pkt) sum += item;
                                if (sum == 0)
                                {
                                    if (pd != null) pd(pkt.Skip(7).Take(pkt.Length - 8).ToArray(), TCPMessageType.HubResponse, sock);
                                    list.RemoveRange(0, i + count);
                                    i = 0;
                                }
                            }
                            break;
                        case 0x4e:
                            try
                            {
                                pkt = list.Skip(i).Take(count).ToArray();
                            }
                            catch (Exception e) { Log("Ошибка FindDevice(), получение данных пакета по длине, case 0x4e", e); }
                            if (count > 4)
                            {
                                byte sum = 0;
                                foreach (byte item in pkt) sum += item;
                                if (sum == 0)
                                {
                                    list.RemoveRange(0, i + count);
                                    i = 0;
                                }
                            }
                            break;
                        default:
                            try
                            {
                                int length = 0;
                                try
                                {
                                    length = list[i + 1];
                                }
                                catch
                                {
                                    // A buffer that holds a single byte becomes a one-byte frame;
                                    // this is how one-byte device replies reach
                                    // FindDeviceSetAddressChain.
                                    if (list.Count == 1) length = 1;
                                }
                                if (length > 0)
                                {
                                    try
                                    {
                                        pkt = list.Skip(i).Take(length).ToArray();
                                        if (length > 1) length += 2;
                                    }
                                    catch { }
                                    // One-byte frames skip the XOR check.
                                    if (pkt != null && (pkt.Length == 1 | CommonMethods.XorCSValid(pkt)))
                                    {
                                        if (pd != null) pd(pkt, TCPMessageType.OldDeviceResponse, sock);
                                        list.RemoveRange(0, i + count);
                                        i = 0;
                                    }
                                }
                            } catch(Exception e) { Log("Ошибка FindDevice(), получение данных пакета LBUS по длине, 2 порта", e); }
                            break;
                    }
                }
            }
            catch (Exception e) { Log("Ошибка FindDevice(), делегат-экстрактор", e); }
        }

        /// <summary>
        /// Reads pp at each call, so a chain step's swap applies to the next frame.
        /// </summary>
        private void ProbeReceive(ref List<byte> list, ref Socket sock)
        {
            try
            {
                ProcessReceived(pp, ref list, ref sock);
            }
            catch (Exception e) { Log("Ошибка ProbeIP(), делегат-экстрактор", e); }
        }

        /// <summary>
        /// Passes frames of a TCP write session to whatever step pw holds at that moment.
        /// </summary>
        private void WriteReceive(ref List<byte> list, ref Socket sock)
        {
            try
            {
                ProcessReceived(pw, ref list, ref sock);
            }
            catch (Exception e) { Log("Ошибка WriteDSData(), делегат-экстрактор", e); }
        }

        /// <summary>
        /// Passes frames of a device-search session to the current step in pf.
        /// </summary>
        private void FindDeviceReceive(ref List<byte> list, ref Socket sock)
        {
            try
            {
                ProcessReceived(pf, ref list, ref sock);
            }
            catch (Exception e) { Log("Ошибка ConnectTCP(), делегат-экстрактор", e); }
        }

        /// <summary>
        /// Passes frames of a chip-search session to the current step in cf.
        /// </summary>
        private void FindChipReceive(ref List<byte> list, ref Socket sock)
        {
            try
            {
                ProcessReceived(cf, ref list, ref sock);
            }
            catch (Exception e) { Log("Ошибка ConnectTCP(), делегат-экстрактор", e); }
        }

        /// <summary>
        /// Signature of every TCP chain step: the payload of one frame, the kind of frame, and the
        /// socket to send the next command on.
        /// </summary>
        private delegate void ProcessTcpMessageDelegate(byte[] data, TCPMessageType type, Socket s);

        /// <summary>
        /// Signature of every broadcast chain step. It receives the whole Ethernet frame, so a step
        /// can check the source MAC.
        /// </summary>
        private delegate void ProcessUdpPacketDelegate(EthernetPacket data);

        /// <summary>
        /// Called with a session's accumulated bytes; it removes the frames it handles and leaves
        /// the rest for the next read.
        /// </summary>
        internal delegate void ReceiveDelegate(ref List<byte> list, ref Socket socket);

        /// <summary>
        /// Connects to addr:port, waiting up to timeout * 100 ms (2000 ms when timeout is 20). On
        /// success it starts a receive loop that adds each read to the session state and calls
        /// callback under a lock on the socket. Returns the connected socket or null; to end the
        /// session the caller cancels the token and closes the socket.
        /// </summary>
        private Socket ConnectTCP(IPAddress addr, Int32 port, CancellationTokenSource cancel, ReceiveDelegate callback)
        {
            try
            {
                Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Log("Старт подключения", null);
                sock.BeginConnect(
                   addr,
                   port,
                   (IAsyncResult r) => {
                       try
                       {
                           sock.EndConnect(r);
                           Log("Подключено", null);
                       } catch(Exception e) { Log("Ошибка ConnectTCP(), обратный вызов BeginConnect()", e); }
                   },
                   null).AsyncWaitHandle.WaitOne(timeout * 100);
                Log("Вызывающий поток проверяет подключение", null);
                if (sock.Connected)
                {
                    Log("Проверка подключения удалась", null);
                    TCPPumpAsyncState state = new TCPPumpAsyncState();
                    state.Socket = sock;
                    state.Token = cancel.Token;
                    Log("Присвоение делегата приёма", null);
                    // Declared first and assigned afterwards, so the lambda can pass itself to the
                    // next BeginReceive.
                    AsyncCallback rcb = null;
                    rcb = new AsyncCallback((IAsyncResult r) =>
                    {
                        try
                        {
                            TCPPumpAsyncState st = (TCPPumpAsyncState)r.AsyncState;
                            // When a caller cancels and then closes the socket, the pending
                            // receive completes here, and the socket is closed without calling
                            // EndReceive.
                            if (!st.Token.IsCancellationRequested)
                            {
                                int bytes = st.Socket.EndReceive(r);
                                if (bytes > 0)
                                {
                                    // The lock keeps the parsing for one session on one thread at
                                    // a time.
                                    lock (st.Socket)
                                    {
                                        st.StockReceived(bytes);
                                        try
                                        {
                                            // Errors in the callback are logged, and the loop
                                            // still posts the next receive.
                                            callback(ref st.Received, ref st.Socket);
                                        } catch(Exception e) { Log("Ошибка ConnectTCP(), выполнение делегата обратного вызова при приёме данных", e); }
                                    }
                                    st.Socket.BeginReceive(st.Buffer, 0, st.Buffer.Length, SocketFlags.None, rcb, st);
                                }
                                else
                                {
                                    st.Socket.Close();
                                    Log("Сокет закрыт принудительно", null);
                                }
                            }
                            else
                            {
                                st.Socket.Close();
                                Log("Сокет закрыт по запросу завершения", null);
                            }
                        } catch(Exception e) { Log("Ошибка ConnectTCP(), обратный вызов BeginReceive()", e); }
                    });
                    Log("Начало приёма", null);
                    state.Socket.BeginReceive(state.Buffer, 0, state.Buffer.Length, SocketFlags.None, rcb, state);
                    if (!sock.Equals(state.Socket)) Log("Ошибка передачи объекта: сокет сессии не равен исходному", null);
                    return state.Socket;
                }
                sock.Close();
            }
            catch(Exception e)
            {
                Log("Ошибка ConnectTCP()", e);
                return null;
            }
            return null;
        }

        /// <summary>
        /// Confirmed toggle for change mode: it starts one attempt that moves the device at the old
        /// address to the new one, or it stops a running search.
        /// </summary>
        private void ChgDevAddrBtn_Click(object sender, EventArgs e)
        {
            if (AskConfirmation())
            {
                if (devsearch)
                {
                    ChgDevAddrBtn.Text = Properties.Resources.ChangeDeviceAddressString;
                    devsearch = false;
                }
                else
                {
                    devsearch = true;
                    devchange = true;
                    FindDevice();
                }
            }
        }

        /// <summary>
        /// Probes one typed IP address on a worker thread after clearing the list; a cancelled
        /// dialog returns null and nothing happens. The button stays disabled until the probe,
        /// including its final wait, has ended.
        /// </summary>
        private void ConnectCLEBtn_Click(object sender, EventArgs e)
        {
            string ip = GetSettingInput("IPAddressCaption", typeof(IPAddress), null);
            try
            {
                if (ip != null)
                {
                    ConnectCLEBtn.Enabled = false;
                    DeviceTree.Nodes.Clear();
                    dses.Clear();
                    new Thread(() => {
                        ProbeIP(IPAddress.Parse(ip));
                        uicontext.Post((object a) =>
                        {
                            ConnectCLEBtn.Enabled = true;
                        }, null);
                    }).Start();
                }
            }
            catch(Exception exc) { Log("Ошибка при поиске по IP", exc); }
        }

        /// <summary>
        /// Writes each log line as one line of the chosen file.
        /// </summary>
        private void SaveLogBtn_Click(object sender, EventArgs e)
        {
            if (SD.ShowDialog() == DialogResult.OK)
            {
                System.IO.File.WriteAllLines(SD.FileName, LogTextBox.Lines);
            }
        }

        /// <summary>
        /// Does nothing while a device search runs, because both searches count in fcc.
        /// </summary>
        private void FindChipBtn_Click(object sender, EventArgs e)
        {
            if (!devsearch)
            {
                if (chipsearch)
                {
                    FindChipBtn.Text = Properties.Resources.ChipAddressString;
                    chipsearch = false;
                }
                else
                {
                    chipsearch = true;
                    chipchange = false;
                    FindChip();
                }
            }
        }

        /// <summary>
        /// Confirmed toggle for changing a chip's address; unlike FindChipBtn_Click it does not
        /// check devsearch.
        /// </summary>
        private void ChgChipAddrBtn_Click(object sender, EventArgs e)
        {
            if (AskConfirmation())
            {
                if (chipsearch)
                {
                    ChgChipAddrBtn.Text = Properties.Resources.ChangeDeviceAddressString;
                    chipsearch = false;
                }
                else
                {
                    chipsearch = true;
                    chipchange = true;
                    FindChip();
                }
            }
        }
        /// <summary>
        /// Also releases the wait handles and tokens that are not form components. es is disposed
        /// here, and pdn is only stopped on close.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            if(devfindevent != null) devfindevent.Dispose();
            if(chipfindevent != null) chipfindevent.Dispose();
            if(scanevent != null) scanevent.Dispose();
            if(probeevent != null) probeevent.Dispose();
            if(writeevent != null) writeevent.Dispose();
            if(adddsevent != null) adddsevent.Dispose();
            if (netchangetoken != null) netchangetoken.Dispose();
            if(tcprecvtoken != null) tcprecvtoken.Dispose();
            if (writetoken != null) writetoken.Dispose();
            if(es != null) es.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The rest of the form relies on these settings: FindCLEBtn,
        /// WriteCLEBtn and ResetCLEBtn start disabled; DevTreeImageList indices 2 to 6 are the
        /// yellow, red, upload, green and plain host icons used by Blink and the chain steps;
        /// TimeoutUpDown runs from 1 to 120 s starting at 2; ProbePortUpDown defaults to 1001;
        /// device addresses go up to 255 and chip addresses up to 63.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.FindCLEBtn = new Button();
            this.DeviceTree = new TreeView();
            this.DevTreeImageList = new ImageList(this.components);
            this.WriteCLEBtn = new Button();
            this.ResetCLEBtn = new Button();
            this.PassiveSearchCheckBox = new CheckBox();
            this.OldDevAddrUpDown = new NumericUpDown();
            this.NewDevAddrUpDown = new NumericUpDown();
            this.label1 = new Label();
            this.FindDevBtn = new Button();
            this.ChgDevAddrBtn = new Button();
            this.toolTip1 = new ToolTip(this.components);
            this.TimeoutUpDown = new NumericUpDown();
            this.NewChipAddrUpDown = new NumericUpDown();
            this.OldChipAddrUpDown = new NumericUpDown();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label2 = new Label();
            this.ProbePortUpDown = new NumericUpDown();
            this.label3 = new Label();
            this.ConnectCLEBtn = new Button();
            this.SaveLogBtn = new Button();
            this.SD = new SaveFileDialog();
            this.FindChipBtn = new Button();
            this.ChgChipAddrBtn = new Button();
            this.label4 = new Label();
            this.LogTextBox = new RichTextBox();
            ((System.ComponentModel.ISupportInitialize)(this.OldDevAddrUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NewDevAddrUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.TimeoutUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.NewChipAddrUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.OldChipAddrUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.ProbePortUpDown)).BeginInit();
            this.SuspendLayout();
            // 
            // FindCLEBtn
            // 
            this.FindCLEBtn.Enabled = false;
            this.FindCLEBtn.Location = new Point(12, 41);
            this.FindCLEBtn.Name = "FindCLEBtn";
            this.FindCLEBtn.Size = new Size(113, 23);
            this.FindCLEBtn.TabIndex = 4;
            this.FindCLEBtn.Text = "Найти CLE";
            this.FindCLEBtn.UseVisualStyleBackColor = true;
            this.FindCLEBtn.Click += new EventHandler(this.FindCLEBtn_Click);
            // 
            // DeviceTree
            // 
            this.DeviceTree.HideSelection = false;
            this.DeviceTree.ImageIndex = 0;
            this.DeviceTree.ImageList = this.DevTreeImageList;
            this.DeviceTree.Location = new Point(131, 12);
            this.DeviceTree.Name = "DeviceTree";
            this.DeviceTree.SelectedImageIndex = 0;
            this.DeviceTree.Size = new Size(541, 430);
            this.DeviceTree.TabIndex = 5;
            this.DeviceTree.BeforeSelect += new TreeViewCancelEventHandler(this.DeviceTree_BeforeSelect);
            this.DeviceTree.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.DeviceTree_NodeMouseDoubleClick);
            this.DeviceTree.KeyPress += new KeyPressEventHandler(this.DeviceTree_KeyPress);
            // 
            // DevTreeImageList
            // 
            this.DevTreeImageList.ImageStream = ((ImageListStreamer)(resources.GetObject("DevTreeImageList.ImageStream")));
            this.DevTreeImageList.TransparentColor = Color.Transparent;
            this.DevTreeImageList.Images.SetKeyName(0, "DSFaded.png");
            this.DevTreeImageList.Images.SetKeyName(1, "file_edit.png");
            this.DevTreeImageList.Images.SetKeyName(2, "DSYellow.png");
            this.DevTreeImageList.Images.SetKeyName(3, "DSRed.png");
            this.DevTreeImageList.Images.SetKeyName(4, "DSUpload.png");
            this.DevTreeImageList.Images.SetKeyName(5, "DSGreen.png");
            this.DevTreeImageList.Images.SetKeyName(6, "DS.png");
            // 
            // WriteCLEBtn
            // 
            this.WriteCLEBtn.Enabled = false;
            this.WriteCLEBtn.Location = new Point(12, 119);
            this.WriteCLEBtn.Name = "WriteCLEBtn";
            this.WriteCLEBtn.Size = new Size(113, 23);
            this.WriteCLEBtn.TabIndex = 6;
            this.WriteCLEBtn.Text = "Запись CLE";
            this.WriteCLEBtn.UseVisualStyleBackColor = true;
            this.WriteCLEBtn.Click += new EventHandler(this.WriteCLEBtn_Click);
            // 
            // ResetCLEBtn
            // 
            this.ResetCLEBtn.Enabled = false;
            this.ResetCLEBtn.Location = new Point(12, 148);
            this.ResetCLEBtn.Name = "ResetCLEBtn";
            this.ResetCLEBtn.Size = new Size(113, 23);
            this.ResetCLEBtn.TabIndex = 7;
            this.ResetCLEBtn.Text = "Отмена";
            this.ResetCLEBtn.UseVisualStyleBackColor = true;
            this.ResetCLEBtn.Click += new EventHandler(this.ResetCLEBtn_Click);
            // 
            // PassiveSearchCheckBox
            // 
            this.PassiveSearchCheckBox.AutoSize = true;
            this.PassiveSearchCheckBox.Location = new Point(31, 70);
            this.PassiveSearchCheckBox.Name = "PassiveSearchCheckBox";
            this.PassiveSearchCheckBox.Size = new Size(75, 17);
            this.PassiveSearchCheckBox.TabIndex = 9;
            this.PassiveSearchCheckBox.Text = "ARP-зонд";
            this.toolTip1.SetToolTip(this.PassiveSearchCheckBox, "Зондирование в фоновом режиме адресов, обнаруженных по объявлениям ARP.");
            this.PassiveSearchCheckBox.UseVisualStyleBackColor = true;
            // 
            // OldDevAddrUpDown
            // 
            this.OldDevAddrUpDown.AutoSize = true;
            this.OldDevAddrUpDown.Location = new Point(12, 238);
            this.OldDevAddrUpDown.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.OldDevAddrUpDown.Name = "OldDevAddrUpDown";
            this.OldDevAddrUpDown.Size = new Size(41, 20);
            this.OldDevAddrUpDown.TabIndex = 10;
            this.toolTip1.SetToolTip(this.OldDevAddrUpDown, "Старый адрес для поиска");
            // 
            // NewDevAddrUpDown
            // 
            this.NewDevAddrUpDown.AutoSize = true;
            this.NewDevAddrUpDown.Location = new Point(84, 238);
            this.NewDevAddrUpDown.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.NewDevAddrUpDown.Name = "NewDevAddrUpDown";
            this.NewDevAddrUpDown.Size = new Size(41, 20);
            this.NewDevAddrUpDown.TabIndex = 11;
            this.toolTip1.SetToolTip(this.NewDevAddrUpDown, "Новый адрес для записи");
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(59, 240);
            this.label1.Name = "label1";
            this.label1.Size = new Size(19, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "=>";
            // 
            // FindDevBtn
            // 
            this.FindDevBtn.Location = new Point(12, 209);
            this.FindDevBtn.Name = "FindDevBtn";
            this.FindDevBtn.Size = new Size(113, 23);
            this.FindDevBtn.TabIndex = 13;
            this.FindDevBtn.Text = "Найти устройство";
            this.FindDevBtn.UseVisualStyleBackColor = true;
            this.FindDevBtn.Click += new EventHandler(this.FindDevBtn_Click);
            // 
            // ChgDevAddrBtn
            // 
            this.ChgDevAddrBtn.Location = new Point(12, 264);
            this.ChgDevAddrBtn.Name = "ChgDevAddrBtn";
            this.ChgDevAddrBtn.Size = new Size(113, 23);
            this.ChgDevAddrBtn.TabIndex = 14;
            this.ChgDevAddrBtn.Text = "Сменить адрес";
            this.ChgDevAddrBtn.UseVisualStyleBackColor = true;
            this.ChgDevAddrBtn.Click += new EventHandler(this.ChgDevAddrBtn_Click);
            // 
            // TimeoutUpDown
            // 
            this.TimeoutUpDown.AutoSize = true;
            this.TimeoutUpDown.Location = new Point(84, 177);
            this.TimeoutUpDown.Maximum = new decimal(new int[] { 120, 0, 0, 0 });
            this.TimeoutUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.TimeoutUpDown.Name = "TimeoutUpDown";
            this.TimeoutUpDown.Size = new Size(41, 20);
            this.TimeoutUpDown.TabIndex = 15;
            this.toolTip1.SetToolTip(this.TimeoutUpDown, "Тайм-аут при обращении к оборудованию.");
            this.TimeoutUpDown.Value = new decimal(new int[] { 2, 0, 0, 0 });
            this.TimeoutUpDown.ValueChanged += new EventHandler(this.TimeoutUpDown_ValueChanged);
            // 
            // NewChipAddrUpDown
            // 
            this.NewChipAddrUpDown.AutoSize = true;
            this.NewChipAddrUpDown.Location = new Point(84, 322);
            this.NewChipAddrUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            this.NewChipAddrUpDown.Name = "NewChipAddrUpDown";
            this.NewChipAddrUpDown.Size = new Size(41, 20);
            this.NewChipAddrUpDown.TabIndex = 23;
            this.toolTip1.SetToolTip(this.NewChipAddrUpDown, "Новый адрес для записи");
            // 
            // OldChipAddrUpDown
            // 
            this.OldChipAddrUpDown.AutoSize = true;
            this.OldChipAddrUpDown.Location = new Point(12, 322);
            this.OldChipAddrUpDown.Maximum = new decimal(new int[] { 63, 0, 0, 0 });
            this.OldChipAddrUpDown.Name = "OldChipAddrUpDown";
            this.OldChipAddrUpDown.Size = new Size(41, 20);
            this.OldChipAddrUpDown.TabIndex = 22;
            this.toolTip1.SetToolTip(this.OldChipAddrUpDown, "Старый адрес для поиска");
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(9, 179);
            this.label2.Name = "label2";
            this.label2.Size = new Size(71, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Тайм-аут, c.:";
            // 
            // ProbePortUpDown
            // 
            this.ProbePortUpDown.AutoSize = true;
            this.ProbePortUpDown.Location = new Point(62, 93);
            this.ProbePortUpDown.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.ProbePortUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.ProbePortUpDown.Name = "ProbePortUpDown";
            this.ProbePortUpDown.Size = new Size(63, 20);
            this.ProbePortUpDown.TabIndex = 17;
            this.ProbePortUpDown.Value = new decimal(new int[] { 1001, 0, 0, 0 });
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(18, 95);
            this.label3.Name = "label3";
            this.label3.Size = new Size(35, 13);
            this.label3.TabIndex = 18;
            this.label3.Text = "Порт:";
            // 
            // ConnectCLEBtn
            // 
            this.ConnectCLEBtn.Location = new Point(12, 12);
            this.ConnectCLEBtn.Name = "ConnectCLEBtn";
            this.ConnectCLEBtn.Size = new Size(113, 23);
            this.ConnectCLEBtn.TabIndex = 19;
            this.ConnectCLEBtn.Text = "Подключить CLE";
            this.ConnectCLEBtn.UseVisualStyleBackColor = true;
            this.ConnectCLEBtn.Click += new EventHandler(this.ConnectCLEBtn_Click);
            // 
            // SaveLogBtn
            // 
            this.SaveLogBtn.Location = new Point(12, 540);
            this.SaveLogBtn.Name = "SaveLogBtn";
            this.SaveLogBtn.Size = new Size(113, 23);
            this.SaveLogBtn.TabIndex = 20;
            this.SaveLogBtn.Text = "Сохранить лог...";
            this.SaveLogBtn.UseVisualStyleBackColor = true;
            this.SaveLogBtn.Click += new EventHandler(this.SaveLogBtn_Click);
            // 
            // SD
            // 
            this.SD.FileName = "Протокол мастера оборудования";
            this.SD.Filter = "Текст|*.txt";
            // 
            // FindChipBtn
            // 
            this.FindChipBtn.Location = new Point(12, 293);
            this.FindChipBtn.Name = "FindChipBtn";
            this.FindChipBtn.Size = new Size(113, 23);
            this.FindChipBtn.TabIndex = 21;
            this.FindChipBtn.Text = "Найти микрочип";
            this.FindChipBtn.UseVisualStyleBackColor = true;
            this.FindChipBtn.Click += new EventHandler(this.FindChipBtn_Click);
            // 
            // ChgChipAddrBtn
            // 
            this.ChgChipAddrBtn.Location = new Point(12, 348);
            this.ChgChipAddrBtn.Name = "ChgChipAddrBtn";
            this.ChgChipAddrBtn.Size = new Size(113, 23);
            this.ChgChipAddrBtn.TabIndex = 25;
            this.ChgChipAddrBtn.Text = "Сменить адрес";
            this.ChgChipAddrBtn.UseVisualStyleBackColor = true;
            this.ChgChipAddrBtn.Click += new EventHandler(this.ChgChipAddrBtn_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new Point(59, 324);
            this.label4.Name = "label4";
            this.label4.Size = new Size(19, 13);
            this.label4.TabIndex = 24;
            this.label4.Text = "=>";
            // 
            // LogTextBox
            // 
            this.LogTextBox.Location = new Point(131, 448);
            this.LogTextBox.Name = "LogTextBox";
            this.LogTextBox.Size = new Size(541, 115);
            this.LogTextBox.TabIndex = 26;
            this.LogTextBox.Text = "";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(684, 575);
            this.Controls.Add(this.ChgChipAddrBtn);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.NewChipAddrUpDown);
            this.Controls.Add(this.OldChipAddrUpDown);
            this.Controls.Add(this.FindChipBtn);
            this.Controls.Add(this.SaveLogBtn);
            this.Controls.Add(this.ConnectCLEBtn);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.ProbePortUpDown);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.TimeoutUpDown);
            this.Controls.Add(this.ChgDevAddrBtn);
            this.Controls.Add(this.FindDevBtn);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.NewDevAddrUpDown);
            this.Controls.Add(this.OldDevAddrUpDown);
            this.Controls.Add(this.DeviceTree);
            this.Controls.Add(this.PassiveSearchCheckBox);
            this.Controls.Add(this.ResetCLEBtn);
            this.Controls.Add(this.WriteCLEBtn);
            this.Controls.Add(this.FindCLEBtn);
            this.Controls.Add(this.LogTextBox);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "Мастер оборудования";
            this.FormClosed += new FormClosedEventHandler(this.MainForm_FormClosed);
            ((System.ComponentModel.ISupportInitialize)(this.OldDevAddrUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NewDevAddrUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.TimeoutUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.NewChipAddrUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.OldChipAddrUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.ProbePortUpDown)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
