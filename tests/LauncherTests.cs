/*
 * Runs the launcher as a separate process and checks two things: that the autostart entry it
 * registers holds a quoted path, and that the web service started by the shared desktop fixture
 * serves /launch.
 */
using System.IO;
using System.Net;
using Microsoft.Win32;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class LauncherTests
    {
        public LauncherTests(Desktop desktop) { }

        [Fact]
        public void ConfigureAutostartWritesQuotedPath()
        {
            Desktop.Launch("--configure-autostart");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
            {
                Assert.Equal("\"" + Path.Combine(Desktop.Root, "bin", "PocketCameraLauncher.exe") + "\"", run.GetValue("PocketCamera"));
                // The value is removed so the test leaves the user's Run key as it found it.
                run.DeleteValue("PocketCamera");
            }
        }

        [Fact]
        public void PlainLaunchStartsWebService()
        {
            // The desktop fixture has run the launcher with no arguments; the service it started answers.
            var request = WebRequest.CreateHttp("http://127.0.0.1:8080/launch");
            // Without following the redirect, the Location header shows the console address with
            // its token.
            request.AllowAutoRedirect = false;
            using (var response = (HttpWebResponse)request.GetResponse())
                Assert.StartsWith("http://127.0.0.1:8080/console?token=", response.Headers[HttpResponseHeader.Location]);
        }
    }
}
