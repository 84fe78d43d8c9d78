/*
 * Drives the utility end to end through App and Device fixtures to check three ways devices are
 * found: broadcast search, a typed IP address and passive ARP probing. Each test starts the
 * devices it needs, then the app, and reads the tree lines a device reports. The nested using
 * blocks dispose all of them in reverse order. Assertions use subsets, so a device may show more
 * lines than the ones listed.
 */
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace HardwareUtility.Tests
{
    public class SearchTests
    {
        [Fact]
        public void StartOpensCaptureAndEventListener()
        {
            using (var app = new App())
            {
                // The interface log line is awaited first, so the button and the listener on port
                // 3182 are checked only after startup has logged it.
                app.WaitLog("Сетевой интерфейс 'pc0' (02:00:00:00:00:01) доступен");
                Assert.True(app.Ui(() => app.Field<Button>("FindCLEBtn").Enabled));
                using (var c = new TcpClient("127.0.0.1", 3182)) Assert.True(c.Connected);
            }
        }

        [Fact]
        public void BroadcastSearchListsBothDevicesWithAllLines()
        {
            using (new Device(1, Device.CLE))
            using (new Device(2, Device.CLEM))
            using (var app = new App())
            {
                app.Search();
                string[] cle = app.WaitDevice(Device.Mac1);
                string[] clem = app.WaitDevice(Device.Mac2);
                Assert.Subset(cle.ToHashSet(), new[] { "IP address: 10.99.0.11", "Netmask: 255.255.255.0", "Gateway: 0.0.0.0",
                    "DHCP enabled: No", "Password (will be saved on Owner): pw1", "Is gateway available (Ping): Yes", "Hub type: CLE",
                    "Secure connection: No", "Version: 1.0", "Data port number: 1001", "Last Owner: Ivan", "Hostname: Alpha" }.ToHashSet());
                Assert.Subset(clem.ToHashSet(), new[] { "IP address: 10.99.0.12", "DHCP enabled: Yes", "Hub type: CLEM",
                    "Secure connection: Yes", "Version: 2.5", "Last Owner: Petr", "Hostname: Beta", "IP address status: Address found and set" }.ToHashSet());
            }
        }

        [Fact]
        public void ConnectByIpListsThatDeviceAndRefusesBadAddresses()
        {
            using (new Device(1, Device.CLE))
            using (new Device(2, Device.CLEM))
            using (var app = new App())
            {
                app.Click("ConnectCLEBtn");
                // An empty entry and an out-of-range octet (300) are each rejected, so the button
                // is clicked again before every attempt.
                Assert.False(app.Type("", false));
                app.Click("ConnectCLEBtn");
                Assert.False(app.Type("10.99.0.300", false));
                app.Click("ConnectCLEBtn");
                Assert.True(app.Type("10.99.0.12"));
                string[] clem = app.WaitDevice(Device.Mac2);
                Assert.Subset(clem.ToHashSet(), new[] { "IP address: 10.99.0.12", "Netmask: 255.255.255.0", "Gateway: 0.0.0.0",
                    "DHCP enabled: Yes", "Is gateway available (Ping): Yes", "Hub type: CLEM", "Secure connection: Yes", "Version: 2.5",
                    "Transport mode: Bulk TCP/IP", "Hostname: Beta" }.ToHashSet());
                // Connecting by address lists only the device asked for, and the running CLE
                // device stays absent.
                Assert.Null(app.Device(Device.Mac1));
            }
        }

        [Fact]
        public void ArpProbeListsAnAnnouncingDevice()
        {
            using (var app = new App())
            {
                // Passive search is switched on before the device starts, and no search is
                // clicked, so the probe alone must find it.
                app.Ui(() => app.Field<CheckBox>("PassiveSearchCheckBox").Checked = true);
                using (new Device(1, Device.CLE + " --arp 1"))
                {
                    Assert.Contains("Hub type: CLE", app.WaitDevice(Device.Mac1));
                    app.WaitLog("При зондировании найден CLE на IP-адресе 10.99.0.11");
                }
            }
        }

        [Fact]
        public void SilentStepTurnsNodeRedAndIsLogged()
        {
            using (new Device(1, Device.CLE + " --mute GDH"))
            using (var app = new App())
            {
                app.Search();
                app.WaitLog("Тайм-аут при опросе адреса 0.36.119.0.0.1, ожидающий метод - BroadcastDHCPChain()");
                // Image index 3 is the node state asserted when a step gets no answer, and the
                // DHCP line that step would have supplied is missing.
                Assert.Equal(3, app.Ui(() => app.Node(Device.Mac1).ImageIndex));
                Assert.DoesNotContain(app.Device(Device.Mac1), l => l.StartsWith("DHCP enabled:"));
            }
        }
    }
}
