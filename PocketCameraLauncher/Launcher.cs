/*
 * Starts the web service that sits next to this program, first signalling and restoring any
 * PocketCamera instance already running from the same folder. With the autostart switch it only
 * writes a per-user Run registry entry and exits. Any exception ends in an error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Launcher {
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string title);
    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr window, int command);
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [STAThread]
    private static void Main(string[] args) {
        try {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // The switch counts only as the first argument. The path is quoted so a folder with
            // spaces still starts correctly at logon.
            if (args.Length > 0 && args[0] == "--configure-autostart") {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) {
                    key.SetValue("PocketCamera", "\"" + Path.Combine(root, "PocketCameraLauncher.exe") + "\"");
                }
                return;
            }

            try {
                // When no process has created this event, opening it throws, and the launch simply
                // continues.
                using (EventWaitHandle show = EventWaitHandle.OpenExisting(@"Local\PocketCamera.Show")) {
                    show.Set();
                }
            } catch (WaitHandleCannotBeOpenedException) {
            }

            IntPtr window = IntPtr.Zero;
            foreach (Process process in Process.GetProcessesByName("PocketCamera")) {
                try {
                    // Same-named processes from other folders are ignored. Reading MainModule can
                    // throw for inaccessible processes, and the empty catch skips those.
                    if (String.Equals(process.MainModule.FileName, Path.Combine(root, "PocketCamera.exe"), StringComparison.OrdinalIgnoreCase)) {
                        window = process.MainWindowHandle;
                        if (window != IntPtr.Zero) break;
                    }
                } catch {
                }
            }
            if (window != IntPtr.Zero) {
                // 9 is SW_RESTORE, which un-minimizes the window before it is focused.
                ShowWindow(window, 9);
                SetForegroundWindow(window);
            }

            string web = Path.Combine(root, "Web", "PocketCameraWeb.exe");
            if (!File.Exists(web)) throw new Exception("网页服务文件缺失，请重新安装。");
            ProcessStartInfo info = new ProcessStartInfo(web);
            info.UseShellExecute = true;
            info.WorkingDirectory = Path.GetDirectoryName(web);
            // The console flag is forwarded from any position among the arguments.
            info.Arguments = Array.IndexOf(args, "--console") >= 0 ? "--console" : "";
            Process.Start(info);
        } catch (Exception failure) {
            MessageBox.Show(failure.Message, "随行镜头", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
