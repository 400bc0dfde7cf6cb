using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace BraroVo
{
    static class Program
    {
        public static string StartupLink;
        /// <summary>Set by --updated, the argument the update service relaunches with.</summary>
        public static bool JustUpdated;

        [STAThread]
        static void Main(string[] args)
        {
            // The service returns before the mutex is taken, so it never counts as the window
            // instance.
            if (args.Contains("--service")) { ServiceBase.Run(new UpdateService()); return; }
            JustUpdated = args.Contains("--updated");
            StartupLink = args.FirstOrDefault(a => a.StartsWith("brarovo://", StringComparison.OrdinalIgnoreCase));
            // One window per user: a second start hands its link to the first window and exits.
            using (var single = new Mutex(true, "BraroVoPro.Window." + Environment.UserName, out bool first))
            {
                if (!first) { Forward(StartupLink ?? ""); return; }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
        }

        // WM_COPYDATA to the first window: it brings that window forward and opens the link.
        static void Forward(string link)
        {
            try
            {
                var me = Process.GetCurrentProcess();
                // A peer without a main window handle yet is skipped, and then nothing is sent.
                var other = Process.GetProcessesByName(me.ProcessName)
                    .FirstOrDefault(p => p.Id != me.Id && p.MainWindowHandle != IntPtr.Zero);
                if (other == null) return;
                byte[] bytes = Encoding.Unicode.GetBytes(link + "\0");
                IntPtr buffer = Marshal.AllocHGlobal(bytes.Length);
                // SendMessage waits until the receiver has handled the message, so the buffer is
                // freed only after it has been read.
                try
                {
                    Marshal.Copy(bytes, 0, buffer, bytes.Length);
                    var data = new MainForm.CopyData { cbData = bytes.Length, lpData = buffer };
                    SendMessage(other.MainWindowHandle, 0x004A, IntPtr.Zero, ref data);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            catch (Exception ex) { Probe.Log("forward link: " + ex.Message); }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, ref MainForm.CopyData data);
    }
}
