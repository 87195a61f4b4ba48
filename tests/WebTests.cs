/*
 * Checks what the window shows for the web pairing code and the site status, and that refreshing
 * replaces the code. It also checks licence activation: the dialog opens with the refusal already
 * shown, and entering a key and submitting adds a second refusal line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace PocketCamera.Tests
{
    [Collection("desktop")]
    public class WebTests
    {
        readonly Desktop desktop;
        public WebTests(Desktop desktop) { this.desktop = desktop; }

        [Fact]
        public void SiteStatusAndNewPairReachTheWindow()
        {
            string first = Desktop.Until(() => desktop.Text("网页配对码："));
            Assert.Matches("^网页配对码：[0-9]{6}（5分钟有效）$", first);
            Assert.NotNull(desktop.Text("网站连接正常"));
            desktop.Click("刷新网页配对码");
            // Passes as soon as the label text differs from the first code seen.
            Desktop.Until(() => desktop.Text("网页配对码：") != first ? "" : null, 10);
        }

        [Fact]
        public void ActivationIsRefusedAndBackgroundCheckDenies()
        {
            const string refusal = "授权未通过：无法连接发布者的授权服务器";
            // The background check's denial is cached before the dialog reads the licence status.
            Desktop.Until(() => File.Exists(Path.Combine(desktop.Folder, "license.bin")) ? "" : null);
            // The click is queued with BeginInvoke, so the OnUi call can return while the dialog
            // it opens stays open.
            desktop.OnUi(() => desktop.Window.BeginInvoke(new MethodInvoker(() => desktop.Click("激活授权"))));
            Form dialog = Desktop.Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "激活授权"));
            Desktop.Until(() => Desktop.Texts(dialog).Count(t => t == refusal) == 1 ? "" : null, 10);
            dialog.Invoke(new MethodInvoker(() => { Desktop.All(dialog).OfType<TextBox>().Single().Text = "ABCD-1234"; Desktop.All(dialog).OfType<Button>().First().PerformClick(); }));
            // Two matches means the submitted key was refused as well, alongside the refusal shown
            // when the dialog opened.
            Desktop.Until(() => Desktop.Texts(dialog).Count(t => t == refusal) == 2 ? "" : null, 10);
            dialog.Invoke(new MethodInvoker(dialog.Close));
        }
    }
}
