// Stand-in for Edge's WebView2 renderer, which cannot run under Mono. It holds only the types and
// members that BackgroundSignal uses. Navigate loads the address over HTTP as a browser would,
// following redirects, and sets the control's Source to the address it lands on; no script runs,
// and the events that need a renderer are never raised.
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

#pragma warning disable CS0067
namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        volatile Uri source;
        public Uri Source { get { return source; } }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2(address => source = address);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2PermissionKind { UnknownPermission, LocalNetworkAccess }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, object options)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; set; } }

    public class CoreWebView2
    {
        readonly Action<Uri> landed;
        internal CoreWebView2(Action<Uri> landed) { this.landed = landed; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        public void Navigate(string uri)
        {
            Task.Run(async delegate {
                try
                {
                    HttpWebRequest request = WebRequest.CreateHttp(uri);
                    request.Proxy = null;
                    using (WebResponse response = await request.GetResponseAsync())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        await reader.ReadToEndAsync();
                        landed(response.ResponseUri);
                    }
                }
                // A page that fails to load leaves its address in place, as a browser's address bar does.
                catch (WebException) { landed(new Uri(uri)); }
            });
        }
    }
}
