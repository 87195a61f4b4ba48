using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace PocketCamera;

internal sealed class BackgroundSignal : IDisposable
{
    private readonly Action<string, string> update;
    private readonly LicenseGate license;
    private bool licenseChecking;
    /// <summary>
    /// Earliest time Poll may start a background license check; it is moved 5 minutes ahead before
    /// each try and 24 hours ahead after a success.
    /// </summary>
    private DateTime nextLicenseAttempt = DateTime.MinValue;
    private readonly Action<string> log;
    private readonly WebView2 view = new WebView2();
    private readonly Timer timer = new Timer();
    /// <summary>
    /// Set by Navigate; Poll reloads at most once per 30 seconds after the last navigation.
    /// </summary>
    private DateTime lastReload = DateTime.MinValue;
    /// <summary>
    /// polling stops Poll calls from overlapping, since a request can outlast the 4 second tick and
    /// NewPair also calls Poll.
    /// </summary>
    private bool disposed, polling;

    public BackgroundSignal(LicenseGate license, Action<string, string> update, Action<string> log)
    {
        this.license = license;
        this.update = update;
        this.log = log;
    }

    /// <summary>
    /// The method is async void and catches its own exceptions, so callers cannot await it or see
    /// its failures; the control is added to the owner form.
    /// </summary>
    public async void Start(Form owner)
    {
        try
        {
            // The browser is 1x1 pixel and placed behind the other controls, so it stays out of
            // sight inside the form.
            view.Size = new Size(1, 1);
            owner.Controls.Add(view);
            view.SendToBack();
            // A separate user data folder keeps this browser's storage apart from any other
            // WebView2 profile.
            string profile = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "PocketCamera", "SignalWebView");
            CoreWebView2Environment environment =
                await CoreWebView2Environment.CreateAsync(null, profile, null);
            await view.EnsureCoreWebView2Async(environment);
            view.CoreWebView2.Settings.AreDevToolsEnabled = false;
            view.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            // A permission is allowed only when the origin's scheme, host and port match exactly
            // and the kind's name is LocalNetworkAccess; every other request is denied.
            view.CoreWebView2.PermissionRequested += (s, e) =>
            {
                // Allow only local network access requested by the signaling page.
                bool lan =
                    Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri? origin) &&
                    origin.GetLeftPart(UriPartial.Authority) ==
                        "https://lan-signal.example";
                e.State = lan && e.PermissionKind.ToString() == "LocalNetworkAccess"
                    ? CoreWebView2PermissionState.Allow
                    : CoreWebView2PermissionState.Deny;
            };
            view.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
            view.CoreWebView2.DownloadStarting += (s, e) => e.Cancel = true;
            // When a browser process fails, the page is reloaded unless the object is disposed.
            view.CoreWebView2.ProcessFailed += (s, e) =>
            {
                if (!disposed)
                {
                    log("Signaling renderer restarted: " + e.ProcessFailedKind);
                    Navigate();
                }
            };

            // Wait for the local service to answer before navigating.
            for (int i = 0; i < 120 && !disposed; i++)
            {
                // Any exception from the probe counts as not ready.
                bool ready = false;
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        client.Proxy = null;
                        await client.DownloadStringTaskAsync(
                            "http://127.0.0.1:8080/launch");
                    }
                    ready = true;
                }
                catch { }
                // After 120 failed tries, about a minute of 500 ms waits plus request time, the
                // loop ends and the page is opened anyway.
                if (ready) break;
                await Task.Delay(500);
            }
            // Dispose may have run during one of the awaits above.
            if (disposed) return;
            Navigate();
            timer.Interval = 4000;
            timer.Tick += async (s, e) => await Poll();
            timer.Start();
        }
        catch (Exception exception)
        {
            log("Background signaling: " + exception);
            update("后台连接组件启动失败：" + exception.Message, "");
        }
    }

    private void Navigate()
    {
        // Open the local desktop entry in the hidden profile.
        lastReload = DateTime.UtcNow;
        // Navigate relies on CoreWebView2, which exists only after EnsureCoreWebView2Async has
        // finished in Start.
        view.CoreWebView2.Navigate("http://127.0.0.1:8080/launch?background=1");
    }

    private string Endpoint(string path)
    {
        Uri? source = view.Source;
        if (source == null || source.Host != "127.0.0.1" || source.Port != 8080 ||
            !source.Query.StartsWith("?token="))
        {
            return null;
        }
        return "http://127.0.0.1:8080/" + path + source.Query;
    }

    private async Task Poll()
    {
        if (disposed || polling) return;
        polling = true;
        try
        {
            string url = Endpoint("site-status");
            // Returning here still runs finally, which clears polling.
            if (url == null) return;
            string raw;
            using (WebClient client = new WebClient())
            {
                client.Proxy = null;
                raw = await client.DownloadStringTaskAsync(url);
            }
            Dictionary<string, object?> status =
                Wire.Json.Deserialize<Dictionary<string, object?>>(raw);
            // A missing message key throws, and the catch below handles it.
            string message = Convert.ToString(status["message"]);
            string pairing = "手机收藏固定网址，首次配对后打开即可连接";
            if (status.TryGetValue("pairing", out object? item) && item != null)
            {
                // Pairing text appears only when the nested value is a dictionary whose expires,
                // in Unix milliseconds, is later than now; otherwise the default text stays.
                if (item is Dictionary<string, object?> value)
                {
                    double expires = Convert.ToDouble(value["expires"]);
                    long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    if (expires > now)
                        pairing = "网页配对码：" + Convert.ToString(value["code"]) + "（5分钟有效）";
                }
            }
            update(message, pairing);

            if (license.NeedsCheck && DateTime.UtcNow >= nextLicenseAttempt &&
                !licenseChecking)
            {
                // The next try is moved ahead before awaiting, so a failed check waits 5 minutes;
                // the returned message is discarded.
                nextLicenseAttempt = DateTime.UtcNow.AddMinutes(5);
                await CheckLicense(null);
            }

            // Reload only when the key is present and false, and more than 30 seconds have passed
            // since the last navigation.
            if (status.TryGetValue("signalingConnected", out object? connected) &&
                !(bool)connected &&
                (DateTime.UtcNow - lastReload).TotalSeconds > 30)
            {
                Navigate();
            }
        }
        catch (Exception exception)
        {
            log("Background signaling poll: " + exception.Message);
            // A failed poll also reloads the page, limited by the same 30 second spacing.
            if (!disposed && (DateTime.UtcNow - lastReload).TotalSeconds > 30)
                Navigate();
        }
        finally { polling = false; }
    }

    public async Task<string> Activate(string code)
    {
        return await CheckLicense(code);
    }

    /// <summary>
    /// A null code means a background check. Only a background check that comes back denied calls
    /// Deny, so a rejected activation code leaves the current license as it is. Any exception
    /// returns the offline text, and finally always clears licenseChecking.
    /// </summary>
    private async Task<string> CheckLicense(string code)
    {
        // A second call returns a busy message at once instead of waiting.
        if (licenseChecking) return "正在校验授权，请稍候";
        licenseChecking = true;
        try
        {
            string url = Endpoint("license-check");
            if (url == null) return "后台服务尚未就绪，请稍后再试";
            string raw;
            using (WebClient client = new WebClient())
            {
                client.Proxy = null;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The body holds the device and the code, which is null for background checks.
                raw = await client.UploadStringTaskAsync(url, "POST",
                    Wire.Json.Serialize(new { device = license.Device, code }));
            }

            Dictionary<string, object?> result =
                Wire.Json.Deserialize<Dictionary<string, object?>>(raw);
            if (result.TryGetValue("ok", out object? accepted) && (bool)accepted)
            {
                license.Accept(Convert.ToString(result["lease"]), true);
                nextLicenseAttempt = DateTime.UtcNow.AddHours(24);
                return license.Status;
            }
            if (string.IsNullOrEmpty(code) &&
                result.TryGetValue("denied", out object? revoked) && (bool)revoked)
            {
                license.Deny(Convert.ToString(result["error"]));
            }
            return result.ContainsKey("error")
                ? Convert.ToString(result["error"]) : "授权检查失败";
        }
        catch
        {
            return "暂时无法联网校验；已有授权在离线额度内继续有效";
        }
        finally { licenseChecking = false; }
    }

    /// <summary>
    /// The empty POST asks for a new pairing code, and Poll shows it straight away. If a poll is
    /// already running, that call returns at once and the code shows on a later tick.
    /// </summary>
    public async void NewPair()
    {
        try
        {
            string url = Endpoint("site-pair");
            if (url == null) return;
            using (WebClient client = new WebClient())
            {
                client.Proxy = null;
                await client.UploadStringTaskAsync(url, "POST", "");
            }
            await Poll();
        }
        catch (Exception exception)
        {
            update("刷新网页配对码失败：" + exception.Message, "");
        }
    }

    public void Dispose()
    {
        // disposed is set first so the startup wait, the crash handler and Poll stop before the
        // timer and browser are released.
        disposed = true;
        timer.Stop();
        timer.Dispose();
        view.Dispose();
    }
}
