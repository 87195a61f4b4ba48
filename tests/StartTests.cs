/*
 * Checks the desktop host's first start and its window behaviour. It looks at the identity files,
 * the 8-hex-digit host id, the pairing-code and fingerprint texts, the inactive licence label, the
 * render stats file, and the client log. Closing the window must hide it, and a set named event
 * must show it again.
 */
using System.IO;
using System.Threading;
using System.Text.RegularExpressions;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class StartTests
    {
        readonly Desktop desktop;
        public StartTests(Desktop desktop) { this.desktop = desktop; }

        [Fact]
        public void FirstStartMakesIdentityAndWaits()
        {
            foreach (string name in new[] { "identity.pfx", "identity.key", "host-id.txt" })
                Assert.True(File.Exists(Path.Combine(desktop.Folder, name)), name);
            // The host id is exactly eight lowercase hex digits, for example "0a1b2c3d".
            Assert.Matches("^[0-9a-f]{8}$", File.ReadAllText(Path.Combine(desktop.Folder, "host-id.txt")));
            Assert.Matches("^原生 App 配对码（可选）：[0-9]{6}（5 分钟有效）$", desktop.Text("原生 App 配对码"));
            Assert.Matches("\n[0-9A-F]{64}$", desktop.Text("电脑证书 SHA-256"));
            Assert.Equal("未激活", desktop.Text("未激活"));
            // Waits for the render stats file to exist before the log is read.
            Desktop.Until(() => File.Exists(Path.Combine(desktop.Folder, "render-stats.json")) ? "" : null);
            string log = Path.Combine(desktop.Folder, "client.log");
            // Passes when the log is absent, or when it is present and has no LAN-interface error.
            Assert.False(File.Exists(log) && File.ReadAllText(log).Contains("No usable LAN interface"));
        }

        [Fact]
        public void ClosingHidesAndShowRequestBringsBack()
        {
            desktop.OnUi(() => { desktop.Window.Close(); return 0; });
            Assert.False(desktop.OnUi(() => desktop.Window.Visible));
            // The window must become visible again after the named show event is set.
            using (var show = EventWaitHandle.OpenExisting(@"Local\PocketCamera.Show")) show.Set();
            Desktop.Until(() => desktop.OnUi(() => desktop.Window.Visible) ? "" : null, 3);
        }
    }
}
