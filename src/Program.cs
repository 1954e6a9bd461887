/*
 * Starts MainForm after choosing a culture: under zh-TW, Main returns without opening a window,
 * ja-JP is kept, and any other culture becomes en-US.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace FLAC_Optimizer
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            if (Thread.CurrentThread.CurrentCulture.Name == "zh-TW")
                return;
            if (Thread.CurrentThread.CurrentCulture.Name != "ja-JP")
            {
                // Setting both the default and current cultures makes en-US number formats, such
                // as the "." in "0.00", apply to threads started later as well.
                CultureInfo cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
                CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
                CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;
                Thread.CurrentThread.CurrentCulture = cultureInfo;
                Thread.CurrentThread.CurrentUICulture = cultureInfo;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
