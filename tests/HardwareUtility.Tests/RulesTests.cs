/*
 * Checks the program's parsing and framing rules without a device. ProcessReceived and
 * LaunchProcessing are called by reflection on the window's UI thread, with Take as the message
 * handler. TibboDSInfo and CommonMethods are called directly. Take records each delivered message
 * as its type and hex bytes in taken, so a test compares the whole sequence at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace HardwareUtility.Tests
{
    public class RulesTests
    {
        private List<string> taken = new List<string>();

        private void Take(byte[] data, TCPMessageType type, Socket s)
        {
            taken.Add(type + " " + BitConverter.ToString(data));
        }

        /// <summary>
        /// Appends the byte that brings the frame's sum to zero modulo 256. For 43 07 00 00 00 00
        /// 00 41 02 the sum is 141, so 115 (0x73) is added.
        /// </summary>
        private static byte[] Sum0(params byte[] frame)
        {
            return frame.Concat(new[] { (byte)(0x100 - frame.Sum(b => b) % 0x100) }).ToArray();
        }

        [Fact]
        public void ReceivedFramesAreSplitByHubKind()
        {
            using (var app = new App())
            {
                MethodInfo split = typeof(MainForm).GetMethod("ProcessReceived", BindingFlags.NonPublic | BindingFlags.Instance);
                Type pdtype = typeof(MainForm).GetNestedType("ProcessTcpMessageDelegate", BindingFlags.NonPublic);
                Delegate pd = Delegate.CreateDelegate(pdtype, this, GetType().GetMethod("Take", BindingFlags.NonPublic | BindingFlags.Instance));
                var list = new List<byte>();
                // Each feed appends to the shared list and runs the splitter once, as if the bytes
                // had just arrived on a socket; the socket argument is null.
                Action<byte[]> feed = bytes => { list.AddRange(bytes); app.Ui(() => split.Invoke(app.Form, new object[] { pd, list, null })); };

                feed(new byte[] { 0, 0, 0, 0, 0x41 });
                // A stray byte before the four zeros is dropped, and the reply still comes out as
                // OldHubResponse 41.
                feed(new byte[] { 0x05, 0, 0, 0, 0, 0x41 });
                // The hub frame is 0x43, length 7 as two bytes (payload 2 plus 5), four header
                // bytes, payload 41 02, then the sum byte.
                feed(Sum0(0x43, 7, 0, 0, 0, 0, 0, 0x41, 0x02));
                byte[] lbus = Sum0(0x41, 3, 0, 0x01, 0x12);
                // Only three of the frame's six bytes are fed, so the splitter must leave them in
                // the list and wait.
                feed(lbus.Take(3).ToArray());
                Assert.Equal(3, list.Count);
                feed(lbus.Skip(3).ToArray());
                // An unframed device reply whose last byte is the XOR of the others
                // (01^12^00^05^00 = 16) comes out whole as OldDeviceResponse.
                feed(new byte[] { 0x01, 0x12, 0x00, 0x05, 0x00, 0x16 });
                feed(new byte[] { 0x06 });
                Assert.Empty(list);
                // This is the same frame as lbus but ending in AA, where Sum0 gives A9 because the
                // other bytes sum to 87. It is not delivered, and all six bytes stay in the list.
                feed(new byte[] { 0x41, 3, 0, 0x01, 0x12, 0xaa });
                Assert.Equal(new[] { "OldHubResponse 41", "OldHubResponse 41", "HubResponse 41-02", "DeviceResponse 01-12",
                    "OldDeviceResponse 01-12-00-05-00-16", "OldDeviceResponse 06" }, taken);
                Assert.Equal(6, list.Count);

                // The update connection's splitter, with a stray byte before an old hub reply.
                typeof(MainForm).GetField("pt", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(app.Form, pd);
                MethodInfo launch = typeof(MainForm).GetMethod("LaunchProcessing", BindingFlags.NonPublic | BindingFlags.Instance);
                var update = new List<byte> { 0x05, 0, 0, 0, 0, 0x41, 0x02 };
                app.Ui(() => launch.Invoke(app.Form, new object[] { update, null }));
                Assert.Equal("OldHubResponse 41-02", taken.Last());
                // Both the stray byte and the reply have been taken out of the update list.
                Assert.Empty(update);
            }
        }

        [Fact]
        public void EchoFillsStatusLinesAndRejectsOtherReplies()
        {
            var ds = new TibboDSInfo(Encoding.Default.GetBytes("A0.36.119.3.1.2/1002/XUEIL/ES/Ivan/Alpha"), TransportMode.OutbandUDP);
            // Each dotted decimal byte becomes two hex digits: 0.36.119.3.1.2 gives 00 24 77 03 01
            // 02.
            Assert.Equal("002477030102", ds.MacAddress.ToString());
            Assert.Equal(1002, ds.Port);
            Assert.Equal(new object[] { RunMode.NetLoader, ProgrammingMode.OutbandUDP, ErrorStatus.ErrorMode, IPAddressStatus.DHCPObtained,
                DataConnectionStatus.Login, BufferOverflowStatus.Overflow, BufferOverflowStatus.Overflow },
                new object[] { ds.RunMode, ds.ProgrammingMode, ds.ErrorStatus, ds.IPAddressStatus, ds.DataConnectionStatus, ds.NetToSerialOverflow, ds.SerialToNetOverflow });
            Assert.Contains("Run mode: NetLoader", ds.Node.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text));
            // An answer that does not begin with A is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => ds.UpdateEcho(Encoding.Default.GetBytes("N0.36.119.3.1.2/1002")));
            Assert.Equal("0.36.119.3.1.2", TibboDSInfo.MacHexToDotDec(ds.MacAddress.ToString()));
        }

        [Fact]
        public void DeviceLineIsRenamedByItsWholeAddress()
        {
            var ds = new TibboDSInfo(Encoding.Default.GetBytes("A0.36.119.3.1.2/1002/XUEIL/ES/Ivan/Alpha"), TransportMode.OutbandUDP);
            // After these three calls the lines read 11 and 2. The (1, 2) call changes only the
            // line for 1, not 11, even though its text also ends in 1.
            ds.UpdateDeviceBusAddress(0, 11);
            ds.UpdateDeviceBusAddress(0, 1);
            ds.UpdateDeviceBusAddress(1, 2);
            var devices = ds.Node.Nodes.Cast<System.Windows.Forms.TreeNode>().First(n => n.Tag.ToString() == "DevicesRootCaption");
            Assert.Equal(new[] { "Device <no.{0}>: 11", "Device <no.{0}>: 2" }, devices.Nodes.Cast<System.Windows.Forms.TreeNode>().Select(n => n.Text));
        }

        [Fact]
        public void LbusPacketsCarryLengthAndXor()
        {
            byte[] probe = CommonMethods.MakeLBusPacket(new byte[] { 5, 0x04, 0x05, 0xfb });
            // The inserted length 4 counts the three data bytes and the checksum. The checksum fb
            // is 05^04^04^05^fb, so the XOR of the whole packet is zero.
            Assert.Equal(new byte[] { 5, 4, 0x04, 0x05, 0xfb, 0xfb }, probe);
            Assert.True(CommonMethods.XorCSValid(probe));
            // 5 ^ 4 = 1, which is not zero, so the check fails.
            Assert.False(CommonMethods.XorCSValid(new byte[] { 5, 4 }));
            // The prefix is found from index 4, after the 1 breaks the first run of zeros, and is
            // not found in the second array.
            Assert.Equal(4, CommonMethods.ArrayIndexOf(new byte[] { 0, 0, 0, 1, 0, 0, 0, 0, 0x41 }, CommonConstants.OldHubResPref));
            Assert.Equal(-1, CommonMethods.ArrayIndexOf(new byte[] { 0, 0, 0, 0x41 }, CommonConstants.OldHubResPref));
        }
    }
}
