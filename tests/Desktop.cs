using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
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

        /// <summary>The count of accepted frames in render-stats.json, which the host rewrites every second.</summary>
        public long AcceptedFrames()
        {
            for (int i = 0; ; i++)
            {
                try { return Convert.ToInt64(Wire.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Folder, "render-stats.json")))["acceptedFrames"]); }
                catch (Exception) when (i < 10) { Thread.Sleep(50); }
            }
        }

        /// <summary>The native App pairing code after a click on its refresh button, which lies in the advanced panel.</summary>
        public string NativeCode()
        {
            if (Text("高级设置：原生 iPhone App（展开）") != null) Click("高级设置：原生 iPhone App（展开）");
            Click("刷新原生 App 配对码");
            return System.Text.RegularExpressions.Regex.Match(Text("原生 App 配对码"), "[0-9]{6}").Value;
        }

        /// <summary>Connects until the host no longer answers "busy", as it may for a moment after the last source left.</summary>
        public static async Task<T> UntilFree<T>(Func<Task<T>> connect, Func<T, string> op) where T : IDisposable
        {
            for (int i = 0; ; i++)
            {
                T client = await connect();
                if (op(client) != "busy" || i == 20) return client;
                client.Dispose();
                await Task.Delay(250);
            }
        }

        /// <summary>Writes one packet of the given kind with a binary body, as a phone or the web service does.</summary>
        public static void SendRaw(Stream stream, byte kind, byte[] body)
        {
            int length = body.Length + 1;
            stream.Write(new[] { (byte)(length >> 24), (byte)(length >> 16), (byte)(length >> 8), (byte)length, kind }, 0, 5);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        public static byte[] Jpeg(Color color)
        {
            using (var bitmap = new Bitmap(640, 480))
            using (var stream = new MemoryStream())
            {
                using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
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
