using System;
using System.Collections.Generic;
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
        public readonly string Folder;
        public readonly Form Window;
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
        }

        public static T Until<T>(Func<T> probe, int seconds = 30) where T : class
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
        public string Text(string prefix)
        {
            return OnUi(() => All(Window).Select(c => c.Text).FirstOrDefault(t => t.StartsWith(prefix)));
        }

        public void Click(string button)
        {
            OnUi(() => { All(Window).OfType<Button>().First(b => b.Text == button).PerformClick(); return 0; });
        }

        static IEnumerable<Control> All(Control parent)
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
            Directory.Delete(Path.GetDirectoryName(Folder), true);
        }
    }

    [CollectionDefinition("desktop")]
    public class DesktopCollection : ICollectionFixture<Desktop> { }
}
