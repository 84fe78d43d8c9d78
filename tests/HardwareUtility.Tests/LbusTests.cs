/*
 * Drives LBUS device and chip searches and address changes through the window's buttons against
 * device server processes. Device.CLE in hu-dev1 has device 5 of type 05 in the old form, with
 * chip 3 and passport 28. Device.CLEM in hu-dev2 has device 9 of type 80 in the new form, with
 * chip 7 and passport 33. Each test checks the logged result and the address at which a search
 * leaves its NumericUpDown.
 */
using System.Windows.Forms;
using Xunit;

namespace HardwareUtility.Tests
{
    public class LbusTests
    {
        [Fact]
        public void FindDeviceScansUpToTheDeviceAndLogsIt()
        {
            using (new Device(2, Device.CLEM))
            using (var app = App.Found(Device.Mac2))
            {
                app.SetValue("OldDevAddrUpDown", 8);
                app.Click("FindDevBtn");
                // The scan starts at 8 and stops at the device at 9; firmware 274 is the server's
                // default 0112 hex, since 0x0112 = 256 + 16 + 2.
                app.WaitLog("Найдено новое устройство типа 0x80 (0x00), прошивка 274");
                Assert.Equal(9, app.Ui(() => app.Field<NumericUpDown>("OldDevAddrUpDown").Value));
            }
        }

        [Fact]
        public void ChangeDeviceAddressMovesTheDevice()
        {
            using (var dev = new Device(1, Device.CLE))
            using (var app = App.Found(Device.Mac1))
            {
                app.SetValue("OldDevAddrUpDown", 5);
                app.SetValue("NewDevAddrUpDown", 7);
                app.Click("ChgDevAddrBtn");
                app.Confirm();
                app.WaitLog("Адрес устройства изменён");
                app.WaitIdle();
                app.SetValue("OldDevAddrUpDown", 5);
                app.Click("FindDevBtn");
                // Address 5 no longer answers, so the search from 5 goes on until the moved device
                // at 7.
                app.WaitLog("Найдено старое устройство типа 0x05 (0x00), прошивка 274");
                Assert.Equal(7, app.Ui(() => app.Field<NumericUpDown>("OldDevAddrUpDown").Value));
                // A data port that refuses the connection is no success.
                app.WaitIdle();
                // Killing the server closes its data port, so the next change must end in a
                // timeout.
                dev.Dispose();
                app.Click("ChgDevAddrBtn");
                app.Confirm();
                app.WaitLog("Тайм-аут при изменении адреса устройства");
                Assert.DoesNotContain("Адрес устройства изменён", app.Log);
            }
        }

        [Fact]
        public void FindChipLogsPassportOrThatNoDeviceAnswers()
        {
            using (new Device(2, Device.CLEM))
            using (var app = App.Found(Device.Mac2))
            {
                app.SetValue("OldDevAddrUpDown", 4);
                app.Click("FindChipBtn");
                // Hub 2 has its device at 9, so nothing answers at LBUS address 4.
                app.WaitLog("Устройство не найдено");
                app.WaitIdle();
                app.SetValue("OldDevAddrUpDown", 9);
                app.SetValue("OldChipAddrUpDown", 6);
                app.Click("FindChipBtn");
                app.WaitLog("Найден микрочип с паспортом 0x33");
                // The chip search starts at 6 and stops at the chip's 7.
                Assert.Equal(7, app.Ui(() => app.Field<NumericUpDown>("OldChipAddrUpDown").Value));
            }
        }

        [Fact]
        public void ChangeChipAddressMovesTheChip()
        {
            using (var dev = new Device(1, Device.CLE))
            using (var app = App.Found(Device.Mac1))
            {
                app.SetValue("OldDevAddrUpDown", 5);
                app.SetValue("OldChipAddrUpDown", 3);
                app.SetValue("NewChipAddrUpDown", 12);
                app.Click("ChgChipAddrBtn");
                app.Confirm();
                app.WaitLog("Адрес микрочипа изменён");
                app.WaitIdle();
                app.SetValue("OldChipAddrUpDown", 3);
                app.Click("FindChipBtn");
                // The search has to run from 3 up to 12, so the wait is raised to 60 seconds.
                app.WaitLog("Найден микрочип с паспортом 0x28", 60);
                Assert.Equal(12, app.Ui(() => app.Field<NumericUpDown>("OldChipAddrUpDown").Value));
                app.WaitIdle();
                dev.Dispose();
                app.Click("ChgChipAddrBtn");
                app.Confirm();
                // With the server gone, the change already fails while finding the chip, and the
                // chip-search timeout is logged.
                app.WaitLog("Тайм-аут при поиске микрочипа");
                Assert.DoesNotContain("Адрес микрочипа изменён", app.Log);
            }
        }
    }
}
