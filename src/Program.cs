/*
 * Entry point: enables visual styles, keeps the newer text rendering default, and runs MainForm's
 * message loop until that form closes.
 */
using System;
using System.Windows.Forms;

namespace HardwareUtility
{
    internal static class Program
    {
        /// <summary>
        /// Главная точка входа для приложения.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
