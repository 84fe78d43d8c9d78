/*
 * Checks how device settings are edited and written. An edit changes a tree line, colours it and
 * queues an entry made of a code followed by the value. The write button sends the queue after
 * confirmation, and reset drops it. Most tests start from Renamed, and the App it returns is
 * disposed by the caller's using block. A write is checked by waiting for the node to disappear
 * and then finding the device again with the new value.
 */
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace HardwareUtility.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The CLE device found by the broadcast search, its name edited to Gamma.
        /// </summary>
        private static App Renamed()
        {
            var app = App.Found(Device.Mac1);
            app.Edit(Device.Mac1, "Hostname:");
            Assert.True(app.Type("Gamma"));
            return app;
        }

        [Fact]
        public void EditMarksLineAndQueuesSetting()
        {
            using (new Device(1, Device.CLE))
            using (var app = Renamed())
            {
                // The line shows the new value in red straight away, before anything is written.
                Assert.Equal("Hostname: Gamma", app.Ui(() => app.Node(Device.Mac1, "Hostname:").Text));
                Assert.Equal(Color.Red, app.Ui(() => app.Node(Device.Mac1, "Hostname:").ForeColor));
                // SDN is the code queued for the hostname, followed by the raw value.
                Assert.Equal(new[] { "SDNGamma" }, app.Queue);
            }
        }

        [Fact]
        public void EachDialogValidatesItsTypeAndLaterEditReplacesEarlier()
        {
            using (new Device(1, Device.CLE))
            using (var app = App.Found(Device.Mac1))
            {
                app.Edit(Device.Mac1, "IP address:");
                Assert.False(app.Type("10.99.0.300", false));
                app.Edit(Device.Mac1, "Data port number:");
                Assert.False(app.Type("12a", false));
                // Of the three port edits only 1003 stays queued, because a later edit of the same
                // line replaces the earlier entry.
                app.Edit(Device.Mac1, "Data port number:");
                Assert.True(app.Type("1002"));
                app.Edit(Device.Mac1, "Data port number:");
                Assert.True(app.Type("1003"));
                app.Edit(Device.Mac1, null);
                Assert.False(app.Type("0.36.119.0.0.300", false));
                app.Edit(Device.Mac1, "DHCP enabled:");
                // Choosing Yes is queued as SDH1, while the line itself reads Yes.
                app.Answer("SettingInputForm", f =>
                {
                    ((ComboBox)f.Controls.Find("InputCombo", false)[0]).SelectedItem = "Yes";
                    ((Button)f.Controls.Find("OKBtn", false)[0]).PerformClick();
                });
                // A cancelled dialog queues the old value again.
                Assert.Equal(new[] { "SIP10.99.0.11", "SPN1003", "SFE0.36.119.0.0.1", "SDH1" }, app.Queue);
                Assert.Equal("DHCP enabled: Yes", app.Ui(() => app.Node(Device.Mac1, "DHCP enabled:").Text));
            }
        }

        [Fact]
        public void WriteOverUdpIsAppliedAndFoundAgain()
        {
            using (new Device(1, Device.CLE))
            using (var app = Renamed())
            {
                app.Click("WriteCLEBtn");
                app.Confirm();
                app.WaitLog("Written!");
                // The device restarts on E and answers nothing; a late reply would log an error.
                Thread.Sleep(1500);
                Assert.DoesNotContain("Ошибка", app.Log);
                // The node disappears within 10 seconds after the write, and only a new search
                // lists the device again with Gamma.
                App.WaitFor(() => app.Device(Device.Mac1) == null, 10, "node removed");
                app.Search();
                Assert.Contains("Hostname: Gamma", app.WaitDevice(Device.Mac1));
            }
        }

        [Fact]
        public void WriteOverTcpIsAppliedAndProbedAgain()
        {
            using (new Device(2, Device.CLEM))
            using (var app = new App())
            {
                app.Click("ConnectCLEBtn");
                app.Type("10.99.0.12");
                app.WaitDevice(Device.Mac2);
                app.Edit(Device.Mac2, "Netmask:");
                Assert.True(app.Type("255.255.0.0"));
                app.Click("WriteCLEBtn");
                app.Confirm();
                app.WaitLog("Written!");
                App.WaitFor(() => app.Device(Device.Mac2) == null, 10, "node removed");
                // Over TCP the device is reached again by its typed address rather than by a
                // broadcast search.
                app.Click("ConnectCLEBtn");
                app.Type("10.99.0.12");
                Assert.Contains("Netmask: 255.255.0.0", app.WaitDevice(Device.Mac2));
            }
        }

        [Fact]
        public void CancelDropsQueueAndBringsDeviceBackUnchanged()
        {
            using (new Device(1, Device.CLE))
            using (var app = Renamed())
            {
                app.Select(Device.Mac1);
                // Reset needs the node to be selected. The device returns with its stored name
                // Alpha and the queue empties.
                app.Click("ResetCLEBtn");
                Assert.Contains("Hostname: Alpha", app.WaitDevice(Device.Mac1));
                Assert.Empty(app.Queue);
            }
        }

        [Fact]
        public void UnacknowledgedWriteTurnsNodeRedAndClearsQueue()
        {
            // With SDN muted, the hostname write gets no answer. The queue still empties within 15
            // seconds, the node shows image index 3 and Written! is never logged.
            using (new Device(1, Device.CLE + " --mute SDN"))
            using (var app = Renamed())
            {
                app.Click("WriteCLEBtn");
                app.Confirm();
                App.WaitFor(() => app.Queue.Count == 0, 15, "queue cleared");
                Assert.Equal(3, app.Ui(() => app.Node(Device.Mac1).ImageIndex));
                Assert.DoesNotContain("Written!", app.Log);
            }
        }
    }
}
