using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PocketCamera.Tests
{
    /// <summary>The host as the program starts it, on its own UI thread with its own data folder.</summary>
    public sealed class Desktop : IDisposable
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
        public readonly string Folder;
        public readonly Form Window;
        public readonly int WebService;
        readonly Thread ui = new Thread(HostForm.Main) { IsBackground = true };

        public Desktop()
        {
            string data = Path.Combine(Path.GetTempPath(), "pocketcamera-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            Folder = Path.Combine(data, "PocketCamera");
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Window = Until(() => Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null);
            Until(() => Text("等待 iPhone"));
            // Then the launcher is started as a user would; the web service it starts is found by a
            // variable it inherits, so that only this run's copy is ended.
            string mark = Guid.NewGuid().ToString("N");
            Launch("", mark);
            WebService = Until(() => WebServiceOf(mark), 10).Value;
        }

        static string FindRoot(string folder)
        {
            return File.Exists(Path.Combine(folder, "PocketCamera.sln")) ? folder : FindRoot(Path.GetDirectoryName(folder.TrimEnd('/')));
        }

        public static void Launch(string arguments, string mark = "")
        {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Root, "bin", "PocketCameraLauncher.exe") + "\" " + arguments) { UseShellExecute = false };
            info.EnvironmentVariables["POCKETCAMERA_TEST_RUN"] = mark;
            using (Process launcher = Process.Start(info))
                if (!launcher.WaitForExit(20000)) { launcher.Kill(); throw new TimeoutException("The launcher did not exit"); }
        }

        static int? WebServiceOf(string mark)
        {
            foreach (string process in Directory.GetDirectories("/proc"))
            {
                try
                {
                    if (File.ReadAllText(Path.Combine(process, "cmdline")).Contains("PocketCameraWeb.exe") &&
                        File.ReadAllText(Path.Combine(process, "environ")).Contains("POCKETCAMERA_TEST_RUN=" + mark))
                        return int.Parse(Path.GetFileName(process));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return null;
        }

        public static T Until<T>(Func<T> probe, int seconds = 30)
        {
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); ; Thread.Sleep(100))
            {
                T value = probe();
                if (value != null) return value;
                if (DateTime.UtcNow > end) throw new TimeoutException("Nothing came within " + seconds + " s");
            }
        }

        public T OnUi<T>(Func<T> work) { return (T)Window.Invoke(work); }

        /// <summary>The text of the first control in the window whose text starts with the prefix.</summary>
        public string Text(string prefix) { return Texts(Window).FirstOrDefault(t => t.StartsWith(prefix)); }

        public static string[] Texts(Control parent)
        {
            return (string[])parent.Invoke(new Func<string[]>(() => All(parent).Select(c => c.Text).ToArray()));
        }

        public void Click(string button)
        {
            OnUi(() => { All(Window).OfType<Button>().First(b => b.Text == button).PerformClick(); return 0; });
        }

        public static IEnumerable<Control> All(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                foreach (Control inner in All(c)) yield return inner;
            }
        }

        public void Dispose()
        {
            Click("退出");
            ui.Join(10000);
            Process.GetProcessById(WebService).Kill();
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }
    }

    [CollectionDefinition("desktop")]
    public class DesktopCollection : ICollectionFixture<Desktop> { }
}
