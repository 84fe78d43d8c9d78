using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HardwareUtility.Tests
{
    /// <summary>
    /// The program's window on its own UI thread, as Program.Main runs it. The tests run in the
    /// program's namespace of the test network (stubs/testnet.sh).
    /// </summary>
    internal sealed class App : IDisposable
    {
        internal MainForm Form;
        /// <summary>
        /// One UI thread for the whole run: Mono binds its Windows Forms context to the first one.
        /// </summary>
        private static Control loop;

        internal App()
        {
            if (loop == null)
            {
                var ready = new ManualResetEventSlim();
                var ui = new Thread(() =>
                {
                    loop = new Control();
                    loop.CreateControl();
                    ready.Set();
                    Application.Run();
                });
                ui.SetApartmentState(ApartmentState.STA);
                ui.IsBackground = true;
                ui.Start();
                ready.Wait();
            }
            var shown = new ManualResetEventSlim();
            loop.Invoke((Action)(() =>
            {
                Form = new MainForm();
                Form.Shown += (s, e) => shown.Set();
                Form.Show();
            }));
            Assert.True(shown.Wait(30000), "window did not open");
        }

        /// <summary>
        /// A window whose broadcast search has listed the device, with the device selected.
        /// </summary>
        internal static App Found(string mac)
        {
            var app = new App();
            app.Search();
            app.WaitDevice(mac);
            app.Select(mac);
            return app;
        }

        internal T Field<T>(string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        internal T Ui<T>(Func<T> f)
        {
            return (T)Form.Invoke(f);
        }

        internal void Ui(Action a)
        {
            Form.Invoke(a);
        }

        /// <summary>
        /// Clicks without waiting, since a click may open a modal dialog.
        /// </summary>
        internal void Click(string button)
        {
            WaitFor(() => Ui(() => Field<Button>(button).Enabled), 60, button + " enabled");
            Form.BeginInvoke((Action)(() => Field<Button>(button).PerformClick()));
        }

        internal void SetValue(string updown, decimal value)
        {
            Ui(() => Field<NumericUpDown>(updown).Value = value);
        }

        internal string Log
        {
            get { return Ui(() => Field<RichTextBox>("LogTextBox").Text); }
        }

        /// <summary>
        /// Waits until no device or chip search runs, then clears the log for the next step.
        /// </summary>
        internal void WaitIdle()
        {
            WaitFor(() => Ui(() => new[] { "FindDevBtn", "ChgDevAddrBtn", "FindChipBtn", "ChgChipAddrBtn" }.All(b => Field<Button>(b).Text != "Cancel")), 60, "search end");
            Thread.Sleep(300);
            Ui(() => Field<RichTextBox>("LogTextBox").ResetText());
        }

        internal static void WaitFor(Func<bool> condition, int seconds, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.Elapsed.TotalSeconds < seconds, "timed out waiting for " + what);
                Thread.Sleep(100);
            }
        }

        internal void WaitLog(string text, int seconds = 30)
        {
            WaitFor(() => Log.Contains(text), seconds, text + "; log: " + Log);
        }

        /// <summary>
        /// The device node whose MAC line ends in mac, with its lines, or null.
        /// </summary>
        internal string[] Device(string mac)
        {
            return Ui(() => Field<TreeView>("DeviceTree").Nodes.Cast<TreeNode>()
                .Where(n => n.Text.EndsWith(mac))
                .Select(n => new[] { n.Text }.Concat(n.Nodes.Cast<TreeNode>().Select(c => c.Text)).ToArray())
                .FirstOrDefault());
        }

        internal TreeNode Node(string mac, string line = null)
        {
            return Ui(() =>
            {
                TreeNode root = Field<TreeView>("DeviceTree").Nodes.Cast<TreeNode>().First(n => n.Text.EndsWith(mac));
                return line == null ? root : root.Nodes.Cast<TreeNode>().First(c => c.Text.StartsWith(line));
            });
        }

        internal void Select(string mac, string line = null)
        {
            TreeNode n = Node(mac, line);
            Ui(() => Field<TreeView>("DeviceTree").SelectedNode = n);
        }

        /// <summary>
        /// Waits until the device is listed with its version line, the last one an update adds.
        /// </summary>
        internal string[] WaitDevice(string mac, int seconds = 30)
        {
            WaitFor(() => { var d = Device(mac); return d != null && d.Any(l => l.StartsWith("Version:")); }, seconds, "device " + mac + "; log: " + Log);
            return Device(mac);
        }

        /// <summary>
        /// Enter on a line of a device, as a user edits it; the dialog opens without waiting.
        /// </summary>
        internal void Edit(string mac, string line)
        {
            Select(mac, line);
            MethodInfo press = typeof(MainForm).GetMethod("DeviceTree_KeyPress", BindingFlags.NonPublic | BindingFlags.Instance);
            Form.BeginInvoke((Action)(() => press.Invoke(Form, new object[] { null, new KeyPressEventArgs('\r') })));
        }

        internal System.Collections.Generic.List<string> Queue
        {
            get { return Ui(() => Field<System.Collections.Generic.List<string>>("dswritedata").ToList()); }
        }

        internal void Search()
        {
            Click("FindCLEBtn");
            Thread.Sleep(500);
            WaitFor(() => Ui(() => Field<Button>("FindCLEBtn").Enabled), 60, "search end");
        }

        /// <summary>
        /// Waits for an open dialog of the given type and hands it to answer on the UI thread.
        /// </summary>
        internal void Answer(string type, Action<Form> answer)
        {
            Form dialog = null;
            WaitFor(() => (dialog = Ui(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == type))) != null, 10, type);
            Ui(() => answer(dialog));
            // The modal loop ends after the dialog closes; the caller goes on once it has.
            WaitFor(() => Ui(() => !Application.OpenForms.Cast<Form>().Contains(dialog)), 10, type + " closed");
            Thread.Sleep(300);
        }

        internal void Confirm()
        {
            Answer("MessageBoxForm", f => f.DialogResult = DialogResult.Yes);
        }

        /// <summary>
        /// Types text into the setting dialog and returns whether OK is enabled; clicks OK when ok,
        /// else cancels.
        /// </summary>
        internal bool Type(string text, bool ok = true)
        {
            bool enabled = false;
            Answer("SettingInputForm", f =>
            {
                Control box = f.Controls.Find("InputBox", false)[0];
                box.Text = text;
                Button okbtn = (Button)f.Controls.Find("OKBtn", false)[0];
                enabled = okbtn.Enabled;
                if (enabled && ok) okbtn.PerformClick(); else if (!ok) f.DialogResult = DialogResult.Cancel;
            });
            return enabled;
        }

        public void Dispose()
        {
            Ui(() =>
            {
                // A failed test may leave a dialog open.
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList()) f.DialogResult = DialogResult.Cancel;
            });
            Ui(() => Form.Close());
        }
    }

    /// <summary>
    /// A device server stand-in (stubs/DeviceServer) in namespace hu-devN of the test network.
    /// </summary>
    internal sealed class Device : IDisposable
    {
        internal const string CLE = "--hub CLE --name Alpha --owner Ivan --password pw1 --dev-addr 5 --dev-type 05 --dev-form old --chip-addr 3 --passport 28";
        internal const string CLEM = "--hub CLEM --name Beta --owner Petr --dhcp 1 --secure 1 --version 2.5 --dev-addr 9 --dev-type 80 --chip-addr 7 --passport 33";
        internal const string Mac1 = "0.36.119.0.0.1";
        internal const string Mac2 = "0.36.119.0.0.2";
        private Process p;
        private int n;

        internal Device(int n, string options)
        {
            this.n = n;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceServer.exe");
            p = Process.Start(new ProcessStartInfo("ip", string.Format("netns exec hu-dev{0} mono {1} {2}", n, exe, options)) { UseShellExecute = false });
            // Ready once its data port takes connections.
            App.WaitFor(() =>
            {
                try
                {
                    using (var c = new TcpClient()) c.Connect("10.99.0.1" + n, 1001);
                    return true;
                }
                catch { return false; }
            }, 30, "device server " + n);
        }

        public void Dispose()
        {
            try
            {
                p.Kill();
                p.WaitForExit(5000);
                p.Dispose();
            }
            catch { }
            // Written settings stay on the card; the next test starts from the test network's own.
            Shell(string.Format("ip -n hu-dev{0} addr flush dev dev0; ip -n hu-dev{0} addr add 10.99.0.1{0}/24 dev dev0", n));
        }

        internal static void Shell(string command)
        {
            using (var sh = Process.Start(new ProcessStartInfo("bash", "-c \"" + command.Replace("\"", "\\\"") + "\"") { UseShellExecute = false })) sh.WaitForExit();
        }
    }
}
