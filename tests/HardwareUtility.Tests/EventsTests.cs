/*
 * Checks, through the running window, how device events reach the log and that an event sink holds
 * its port only while active. It also checks that the log saves to a file, and that a change of
 * the program's network address clears the device list so a new search finds the devices again.
 * Events come either as raw bytes sent with bash from a device namespace or from device server
 * processes started by Device.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace HardwareUtility.Tests
{
    public class EventsTests
    {
        [Fact]
        public void OldDeviceEventsReachTheLogInOrder()
        {
            using (var app = new App())
            {
                Device.Shell("ip netns exec hu-dev1 bash -c 'exec 3<>/dev/tcp/10.99.0.1/3182; printf \"\\x07\\x10\\xf0\\x05\\xfb\" >&3; sleep 0.5; printf \"\\x20\" >&3; sleep 0.5; printf \"\\xe0\" >&3; sleep 0.5'");
                app.WaitLog("Событие от 10.99.0.11: 20-E0", 10);
                string log = app.Log;
                int first = log.IndexOf("Событие от 10.99.0.11: 10-F0"), second = log.IndexOf("Событие от 10.99.0.11: 05-FB");
                Assert.True(first >= 0 && second > first && log.IndexOf("20-E0") > second, log);
            }
        }

        [Fact]
        public void EventSinkHoldsThePortOnlyWhileListening()
        {
            var sink = new OldEventSink(null) { Address = IPAddress.Any, Port = 3183 };
            sink.Active = true;
            var other = new OldEventSink(null) { Address = IPAddress.Any, Port = 3183 };
            // The port is still held by sink, so activating other throws and must leave Active
            // false.
            Assert.ThrowsAny<SocketException>(() => other.Active = true);
            Assert.False(other.Active);
            sink.Dispose();
            // Disposing the first sink released the port, so the same activation now succeeds.
            other.Active = true;
            other.Dispose();
        }

        [Fact]
        public void SaveLogWritesTheLogLines()
        {
            string file = Path.Combine(Path.GetTempPath(), "hardwareutility-log.txt");
            // Deleting any earlier file makes the File.Exists wait below prove that this save
            // wrote it.
            File.Delete(file);
            using (var app = new App())
            {
                app.WaitLog("доступен");
                app.Click("SaveLogBtn");
                app.Answer("DialogForm", f =>
                {
                    // The file name box is found by its default text and replaced with the full
                    // temp path.
                    f.Controls.OfType<ComboBox>().First(c => c.Text == "Протокол мастера оборудования").Text = file;
                    f.Controls.OfType<Button>().First(b => b.Text == "Save").PerformClick();
                });
                App.WaitFor(() => File.Exists(file), 10, file);
                Assert.Equal(app.Ui(() => app.Field<RichTextBox>("LogTextBox").Lines), File.ReadAllLines(file));
            }
        }

        [Fact]
        public void NetworkChangeClearsWindowAndRestartsCapture()
        {
            using (new Device(1, Device.CLE))
            using (new Device(2, Device.CLEM))
            using (var app = new App())
            {
                app.Search();
                app.WaitDevice(Device.Mac1);
                // The address is added and removed within about a second; the tree must be
                // disabled on the change and enabled again within 30 seconds.
                Device.Shell("ip addr add 10.98.0.1/24 dev pc0; sleep 1; ip addr del 10.98.0.1/24 dev pc0");
                App.WaitFor(() => !app.Ui(() => app.Field<TreeView>("DeviceTree").Enabled), 10, "window disabled");
                App.WaitFor(() => app.Ui(() => app.Field<TreeView>("DeviceTree").Enabled), 30, "window enabled");
                Assert.Equal(0, app.Ui(() => app.Field<TreeView>("DeviceTree").Nodes.Count));
                // Only the text up to the first space is skipped, so this message must be the
                // first entry left in the log.
                Assert.StartsWith("Сетевой интерфейс 'pc0'", app.Log.Substring(app.Log.IndexOf(' ') + 1));
                app.Search();
                // 1.0 is the server's default version and 2.5 comes from the CLEM options, so both
                // servers answered the new search.
                Assert.Contains("Version: 1.0", app.WaitDevice(Device.Mac1));
                Assert.Contains("Version: 2.5", app.WaitDevice(Device.Mac2));
            }
        }
    }
}
