using System;
using System.Windows.Forms;

namespace RadioPlayerV2
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Errors on the UI thread are shown in CustomErrorDialog and the program goes on.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) =>
            {
                using (var dialog = new CustomErrorDialog(e.Exception.Message))
                {
                    dialog.ShowDialog();
                }
            };
            Application.Run(new Form1());
        }
    }
}
