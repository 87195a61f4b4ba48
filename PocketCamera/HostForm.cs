/*
 * Runs the desktop host: it builds the window and tray icon, loads the per-user identity
 * certificate and paired-device tokens, then takes camera frames from two sources, TLS connections
 * on a TCP port and a local named pipe. Only one source is active at a time; it is recorded in
 * `current` under `gate`, and a second source is answered "busy". Each accepted frame replaces
 * `latest`, bumps `frames` and signals `frameReady`. A background output thread writes the fresh
 * frame, or a waiting image, to the virtual camera, refreshes the preview and writes render
 * statistics once a second. A real shutdown happens only once `quitting` is set, and `Main` allows
 * one instance per session through a named mutex.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace PocketCamera
{
    /// <summary>
    /// `gate` guards `current`, `latest`, `lastFrame`, `latestAt` and `frames`, which are shared by
    /// the network handlers and the output thread. `credentialsGate` guards `credentials` and also
    /// serialises log appends.
    /// </summary>
    sealed class HostForm : Form
    {
        /// <summary>
        /// Per-user folder for identity.pfx, identity.key, host-id.txt, devices.bin, client.log and
        /// render-stats.json.
        /// </summary>
        readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PocketCamera");
        readonly Label state = new Label(), pair = new Label(), fingerprint = new Label(), websiteState = new Label(), websiteCode = new Label(), licenseState = new Label();
        readonly PictureBox preview = new PictureBox();
        readonly NotifyIcon tray = new NotifyIcon();
        /// <summary>
        /// Named auto-reset event in the session's Local namespace; the one-second tick polls it
        /// with a zero timeout and restores the window whenever it has been set.
        /// </summary>
        readonly EventWaitHandle showRequest = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\PocketCamera.Show");
        readonly object gate = new object(), credentialsGate = new object();
        /// <summary>
        /// Caps concurrent TCP handlers at eight: the accept loop takes a slot with Wait(0) and
        /// closes the socket when none is free, and HandleClient's finally returns it.
        /// </summary>
        readonly SemaphoreSlim slots = new SemaphoreSlim(8);
        /// <summary>
        /// Maps device id to the token that device must present; persisted encrypted in
        /// devices.bin.
        /// </summary>
        readonly Dictionary<string, string> credentials = new Dictionary<string, string>();
        readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer();
        TcpListener listener;
        Discovery discovery;
        /// <summary>
        /// Unknown-device attempts per remote IP address; NewCode clears it, so the lockout lasts
        /// only until the next code is issued.
        /// </summary>
        readonly Dictionary<string, int> failures = new Dictionary<string, int>();
        VirtualCamera camera;
        X509Certificate2 certificate;
        Bitmap latest;
        /// <summary>
        /// lastFrame is reset to MinValue when a source disconnects, so the output thread sees it
        /// as stale at once instead of after the two-second window.
        /// </summary>
        DateTime lastFrame = DateTime.MinValue, codeExpiry;
        /// <summary>
        /// Current six-digit pairing code; it is blanked as soon as a device pairs with it, and
        /// codeExpiry bounds its life.
        /// </summary>
        string code;
        string hostId;
        /// <summary>
        /// The active source, a TcpClient or a pipe stream, or null when idle; disposing it is how
        /// the disconnect and forget buttons cut the link.
        /// </summary>
        IDisposable current;
        /// <summary>
        /// Both are read from background threads, hence volatile.
        /// </summary>
        volatile bool quitting, previewEnabled;
        /// <summary>
        /// Count of accepted frames; the output thread compares it with the number it last wrote to
        /// tell whether `latest` is new.
        /// </summary>
        long frames;
        readonly AutoResetEvent frameReady = new AutoResetEvent(false);
        Thread outputThread;
        /// <summary>
        /// 0 or 1, switched with Interlocked so at most one preview update waits on the UI thread
        /// at a time.
        /// </summary>
        int previewQueued;
        long outputNewFrames;
        /// <summary>
        /// renderClock time in milliseconds at which `latest` was accepted; used for the reported
        /// frame age.
        /// </summary>
        double latestAt;
        /// <summary>
        /// Monotonic clock shared by frame timestamps, frame-interval measurement and the elapsed
        /// time in the stats file.
        /// </summary>
        readonly Stopwatch renderClock = Stopwatch.StartNew();
        long renderedFrames;
        DateTime lastMetrics = DateTime.MinValue;
        BackgroundSignal backgroundSignal;
        readonly LicenseGate licenseGate = new LicenseGate(null);

        /// <summary>
        /// Builds the controls only; the certificate, listeners and output thread start in the
        /// Shown handler, so the window is visible before any of that can fail.
        /// </summary>
        public HostForm()
        {
            Text = "随行镜头 · 原生客户端"; Width = 860; Height = 690;
            MinimumSize = new Size(700, 600);
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Font = new Font("Microsoft YaHei UI", 10);
            BackColor = Color.FromArgb(22, 30, 25); ForeColor = Color.White;
            var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(22), AutoScroll = true };
            Controls.Add(panel);
            var header = new TableLayoutPanel { Width = 768, AutoSize = true, ColumnCount = 3, RowCount = 1, Margin = new Padding(0, 0, 0, 14) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18));
            panel.Controls.Add(header);
            header.Controls.Add(new Label { Text = "随行镜头", AutoSize = true, Font = new Font(Font.FontFamily, 19, FontStyle.Bold), Anchor = AnchorStyles.Left }, 0, 0);
            licenseState.AutoSize = true;
            licenseState.MaximumSize = new Size(310, 0);
            licenseState.Anchor = AnchorStyles.Right;
            licenseState.Text = licenseGate.Summary;
            header.Controls.Add(licenseState, 1, 0);
            var activate = new Button { Text = "激活授权", AutoSize = true, Anchor = AnchorStyles.Right };
            header.Controls.Add(activate, 2, 0);
            activate.Click += delegate { ShowActivation(); };
            UpdateLicenseDisplay();
            state.AutoSize = true; state.Text = "正在启动…"; panel.Controls.Add(state);
            websiteState.AutoSize = true; websiteState.Text = "正在启动后台网站连接…"; panel.Controls.Add(websiteState);
            websiteCode.AutoSize = true; websiteCode.Font = new Font(Font.FontFamily, 15); panel.Controls.Add(websiteCode);
            panel.Controls.Add(new Label { Text = "手机固定网址：https://phone-lens.example", AutoSize = true });
            var urlButtons = new FlowLayoutPanel { AutoSize = true };
            panel.Controls.Add(urlButtons);
            // Clipboard access can throw when another process holds the clipboard, so the failure
            // is shown instead of escaping the click handler.
            AddButton(urlButtons, "复制固定网址", delegate {
                try { Clipboard.SetText("https://phone-lens.example"); websiteState.Text = "固定网址已复制，可粘贴到手机浏览器或发送给自己"; }
                catch (Exception ex) { MessageBox.Show("复制失败，请重试：" + ex.Message, "随行镜头"); }
            });
            var advancedToggle = new Button { Text = "高级设置：原生 iPhone App（展开）", AutoSize = true };
            var advanced = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Visible = false, MaximumSize = new Size(770, 0) };
            advancedToggle.Click += delegate {
                advanced.Visible = !advanced.Visible;
                advancedToggle.Text = advanced.Visible ? "高级设置：原生 iPhone App（收起）" : "高级设置：原生 iPhone App（展开）";
            };
            pair.AutoSize = true; pair.Font = new Font(Font.FontFamily, 17); advanced.Controls.Add(pair);
            fingerprint.AutoSize = true; fingerprint.MaximumSize = new Size(740, 0); advanced.Controls.Add(fingerprint);
            advanced.Controls.Add(new Label { Text = "以下配对码和证书仅用于可选的原生 iPhone App；手机网页不需要这些信息。", AutoSize = true, MaximumSize = new Size(740, 0) });
            var pairButtons = new FlowLayoutPanel { AutoSize = true }; advanced.Controls.Add(pairButtons);
            AddButton(pairButtons, "刷新原生 App 配对码", NewCode);
            // Clears every paired device and saves the empty map, disposes whichever source is
            // active, then issues a fresh code. The two locks are taken one after the other, never
            // nested.
            AddButton(pairButtons, "忘记原生 App 配对", delegate {
                if (MessageBox.Show("删除已配对的原生 App？网页配对不受影响。", "随行镜头",
                        MessageBoxButtons.YesNo) == DialogResult.Yes) { lock (credentialsGate) { credentials.Clear(); SaveCredentials(); } lock (gate) { if (current != null) current.Dispose(); } NewCode(); }
            });
            preview.Size = new Size(768, 350); preview.SizeMode = PictureBoxSizeMode.Zoom; preview.BackColor = Color.Black; panel.Controls.Add(preview);
            var browserButtons = new FlowLayoutPanel { AutoSize = true }; panel.Controls.Add(browserButtons);
            // backgroundSignal is null until the Shown handler creates it, so an early click does
            // nothing.
            AddButton(browserButtons, "刷新网页配对码", delegate { if (backgroundSignal != null) backgroundSignal.NewPair(); });
            AddButton(browserButtons, "打开浏览器控制台", delegate { Process.Start("http://127.0.0.1:8080/launch"); });
            AddButton(browserButtons, "断开手机", delegate { lock (gate) { if (current != null) current.Dispose(); } });
            // Setting quitting before Close makes FormClosing do the real shutdown instead of
            // hiding to the tray.
            AddButton(browserButtons, "退出", delegate { quitting = true; Close(); });
            panel.Controls.Add(new Label { Text = "在软件中选择一次「Pocket Camera」。关闭本窗口会最小化到托盘；手机断开后输出等待画面。", AutoSize = true, MaximumSize = new Size(770, 0) });
            panel.Controls.Add(advancedToggle);
            panel.Controls.Add(advanced);
            tray.Icon = Icon; tray.Text = "随行镜头"; tray.Visible = true;
            tray.DoubleClick += delegate { Show(); WindowState = FormWindowState.Normal; Activate(); };
            var menu = new ContextMenuStrip();
            menu.Items.Add("打开", null, delegate { Show(); Activate(); });
            menu.Items.Add("退出", null, delegate { quitting = true; Close(); });
            tray.ContextMenuStrip = menu;
            // StartHost's awaits resume on the UI thread through the WinForms synchronization
            // context, so its accept loop may touch controls. It keeps running until the listener
            // stops, and any startup exception lands in the catch below.
            Shown += async delegate {
                try {
                    backgroundSignal = new BackgroundSignal(licenseGate, delegate(string msg, string pairing) {
                        websiteState.Text = msg; websiteCode.Text = pairing;
                    }, Log);
                    backgroundSignal.Start(this);
                    await StartHost();
                }
                catch (Exception ex) { Log(ex.ToString()); state.Text = "启动失败：" + ex.Message; MessageBox.Show(ex.Message, "启动失败"); }
            };
            // Hiding the window to the tray stops the output thread from making preview bitmaps.
            VisibleChanged += delegate { previewEnabled = Visible; };
            FormClosing += delegate(object s, FormClosingEventArgs e) {
                // Closing without Exit only hides the window to the tray; a real shutdown needs
                // quitting to be set first, which a Windows logoff or shutdown does too.
                if (e.CloseReason == CloseReason.WindowsShutDown) quitting = true;
                if (!quitting) { e.Cancel = true; Hide(); return; }
                // Setting frameReady wakes the output thread so it sees quitting without waiting
                // out its timeout; Join then waits at most one second.
                tick.Stop(); frameReady.Set();
                if (outputThread != null) outputThread.Join(1000);
                if (backgroundSignal != null) backgroundSignal.Dispose();
                // Stopping the listener makes the pending accept in StartHost throw, and that
                // exception ends its loop.
                if (listener != null) listener.Stop(); if (discovery != null) discovery.Dispose();
                lock (gate) { if (current != null) current.Dispose(); }
                tray.Dispose();
            };
        }

        /// <summary>
        /// Called once a second from the tick and after each activation attempt, so the title and
        /// label follow license changes.
        /// </summary>
        void UpdateLicenseDisplay()
        {
            licenseState.Text = licenseGate.Summary;
            Text = "随行镜头 · " + licenseGate.Summary;
        }

        /// <summary>
        /// Modal dialog that passes the typed code to backgroundSignal.Activate and shows the
        /// returned message.
        /// </summary>
        void ShowActivation()
        {
            using (var dialog = new Form { Text = "激活授权", ClientSize = new Size(580, 290),
                FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false, MaximizeBox = false, Font = Font, BackColor = BackColor, ForeColor = ForeColor,
                ShowInTaskbar = false })
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), FlowDirection = FlowDirection.TopDown, WrapContents = false };
                dialog.Controls.Add(panel);
                var info = new Label { Text = licenseGate.Status, AutoSize = true, MaximumSize = new Size(530, 0) };
                panel.Controls.Add(info);
                panel.Controls.Add(new Label { Text = "输入发布者提供的激活码（与手机网页配对码不同）", AutoSize = true, Margin = new Padding(3, 15, 3, 6) });
                var codeInput = new TextBox { Width = 520, MaxLength = 48, CharacterCasing = CharacterCasing.Upper, AccessibleName = "激活码" };
                panel.Controls.Add(codeInput);
                var result = new Label { AutoSize = true, MaximumSize = new Size(530, 0), MinimumSize = new Size(0, 48),
                    Margin = new Padding(3, 10, 3, 3) };
                panel.Controls.Add(result);
                var buttons = new FlowLayoutPanel { AutoSize = true };
                panel.Controls.Add(buttons);
                var submit = new Button { Text = "激活授权", AutoSize = true };
                buttons.Controls.Add(submit);
                var close = new Button { Text = "关闭", AutoSize = true, DialogResult = DialogResult.Cancel };
                buttons.Controls.Add(close);
                dialog.CancelButton = close;
                dialog.AcceptButton = submit;
                // Both buttons are disabled while the await runs; each later step checks
                // IsDisposed because the dialog may be closed before Activate completes.
                submit.Click += async delegate {
                    if (backgroundSignal == null) { result.Text = "后台服务尚未就绪，请稍后重试"; return; }
                    submit.Enabled = false; close.Enabled = false;
                    try {
                        string message = await backgroundSignal.Activate(codeInput.Text);
                        if (!dialog.IsDisposed) {
                            result.Text = message;
                            info.Text = licenseGate.Status;
                            // The input is cleared only when the gate now allows, so a rejected
                            // code stays editable.
                            if (licenseGate.Allowed) codeInput.Clear();
                            UpdateLicenseDisplay();
                        }
                    }
                    catch {
                        if (!dialog.IsDisposed) result.Text = "激活失败，请联网重试";
                    }
                    finally {
                        if (!dialog.IsDisposed) { submit.Enabled = true; close.Enabled = true; }
                    }
                };
                dialog.ShowDialog(this);
            }
        }

        void AddButton(FlowLayoutPanel p, string text, Action action)
        { var b = new Button { Text = text, AutoSize = true }; b.Click += delegate { action(); }; p.Controls.Add(b); }

        /// <summary>
        /// Swallows every error so logging can never throw into a caller; credentialsGate keeps
        /// appends from different threads from interleaving.
        /// </summary>
        void Log(string message)
        { try { Directory.CreateDirectory(folder); lock (credentialsGate) File.AppendAllText(Path.Combine(folder, "client.log"), DateTime.Now.ToString("s") + " " + message + Environment.NewLine); } catch { } }

        string PathFor(string name) { return Path.Combine(folder, name); }

        /// <summary>
        /// Callers hold credentialsGate. The JSON map is encrypted with DPAPI in CurrentUser scope,
        /// so only the same Windows account can read devices.bin back.
        /// </summary>
        void SaveCredentials()
        {
            byte[] plain = System.Text.Encoding.UTF8.GetBytes(Wire.Json.Serialize(credentials));
            File.WriteAllBytes(PathFor("devices.bin"), ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// Four random bytes become a uint32 reduced modulo 1,000,000 and padded to six digits:
        /// 4,294,967,295 gives "967295" and 1234 gives "001234". It writes the pair label, so it
        /// must run on the UI thread.
        /// </summary>
        void NewCode()
        {
            byte[] random = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(random);
            code = (BitConverter.ToUInt32(random, 0) % 1000000).ToString("D6");
            codeExpiry = DateTime.UtcNow.AddMinutes(5);
            lock (failures) failures.Clear();
            pair.Text = "原生 App 配对码（可选）：" + code + "（5 分钟有效）";
        }
        /// <summary>
        /// Runs once per launch on the UI thread. It creates the identity first if missing, loads
        /// it, restores paired devices and starts every worker, then serves the TCP accept loop
        /// until the listener stops.
        /// </summary>
        async Task StartHost()
        {
            Directory.CreateDirectory(folder);
            if (!File.Exists(PathFor("identity.pfx"))) {
                // When identity.pfx is absent, the setup script beside the executable is run
                // hidden through PowerShell and waited for; a nonzero exit code aborts startup.
                string init = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "initialize-user.ps1");
                if (!File.Exists(init)) throw new Exception("请先运行安装程序，生成本机连接身份。");
                var info = new ProcessStartInfo("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File \"" + init + "\"") {
                    UseShellExecute = false, CreateNoWindow = true
                };
                using (Process process = Process.Start(info)) {
                    process.WaitForExit();
                    if (process.ExitCode != 0) throw new Exception("创建本机连接身份失败，请重新启动客户端。");
                }
            }
            // identity.key holds the PFX password encrypted with DPAPI for the current user;
            // Unprotect throws for any other account.
            string password = System.Text.Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathFor("identity.key")), null, DataProtectionScope.CurrentUser));
            certificate = new X509Certificate2(PathFor("identity.pfx"), password, X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.PersistKeySet);
            hostId = File.ReadAllText(PathFor("host-id.txt")).Trim();
            if (File.Exists(PathFor("devices.bin")))
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(PathFor("devices.bin")), null, DataProtectionScope.CurrentUser);
                var loaded = Wire.Json.Deserialize<Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(data));
                // Loaded entries are merged into the existing map key by key.
                foreach (var item in loaded) credentials[item.Key] = item.Value;
            }
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives "AB-CD-…"; removing the dashes leaves 64 uppercase hex digits
                // of the certificate's SHA-256 for the user to compare with the phone.
                string value = BitConverter.ToString(sha.ComputeHash(certificate.RawData)).Replace("-", "");
                fingerprint.Text = "电脑证书 SHA-256（首次配对请与手机核对）：\n" + value;
            }
            NewCode(); camera = new VirtualCamera();
            // Task.Run puts the pipe loop on the thread pool instead of the UI context that this
            // method runs in.
            Task.Run(delegate { return AcceptWeb(); });
            listener = new TcpListener(IPAddress.Any, 38443); listener.Start();
            discovery = new Discovery(hostId, Log); discovery.Start();
            state.Text = "等待 iPhone · 电脑名称：" + Environment.MachineName;
            outputThread = new Thread(OutputLoop) { IsBackground = true, Name = "Pocket Camera fresh-frame output" };
            outputThread.Start();
            tick.Interval = 1000;
            // Runs on the UI thread. An expired code is only relabelled here; HandleClient
            // enforces the expiry itself.
            tick.Tick += delegate {
                if (showRequest.WaitOne(0)) { Show(); WindowState = FormWindowState.Normal; Activate(); }
                UpdateLicenseDisplay(); licenseGate.PersistClock();
                if (DateTime.UtcNow > codeExpiry) pair.Text = "原生 App 配对码已过期，请点击「刷新原生 App 配对码」";
            };
            tick.Start();
            while (!quitting)
            {
                TcpClient tcp;
                try { tcp = await listener.AcceptTcpClientAsync(); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) { break; }
                // Non-blocking: when all eight slots are busy, the new connection is closed at
                // once.
                if (!slots.Wait(0)) { tcp.Close(); continue; }
                _ = Task.Run(delegate { return HandleClient(tcp); });
            }
        }

        /// <summary>
        /// Handshake order: TLS 1.2 server authentication without a client certificate, then within
        /// ten seconds one auth packet, then either a token check for a known device or a
        /// pairing-code check. After that it claims `current` or answers busy, sends "ok" with the
        /// token and host id, and reads frames with a 15-second limit per packet.
        /// </summary>
        async Task HandleClient(TcpClient tcp)
        {
            bool active = false;
            string remote = ((IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString();
            try
            {
                tcp.NoDelay = true;
                using (var tls = new SslStream(tcp.GetStream(), false))
                {
                    // The race against Task.Delay does not cancel the handshake; the throw leaves
                    // the using block, which disposes the stream under it.
                    Task authentication = tls.AuthenticateAsServerAsync(certificate, false, SslProtocols.Tls12, false);
                    Task done = await Task.WhenAny(authentication, Task.Delay(10000));
                    if (done != authentication) throw new IOException("TLS timeout");
                    await authentication;

                    Task<byte[]> authPending = Wire.Packet(tls);
                    done = await Task.WhenAny(authPending, Task.Delay(10000));
                    if (done != authPending) throw new IOException("Auth timeout");
                    byte[] packet = await authPending;
                    // Byte 0 is the packet type; 1 is the auth packet, and its JSON payload may be
                    // at most 8192 bytes including the type byte.
                    if (packet[0] != 1 || packet.Length > 8192) throw new IOException("Expected auth");
                    var auth = Wire.Json.Deserialize<Dictionary<string, string>>(System.Text.Encoding.UTF8.GetString(packet, 1, packet.Length - 1));
                    string device = Get(auth, "device"), token = Get(auth, "token"), pairing = Get(auth, "code");
                    // Get returns "" for a missing key, so an absent device id fails this length
                    // check.
                    if (device.Length < 8 || device.Length > 100) throw new IOException("Invalid device ID");
                    bool known;
                    // A device is known only when a stored token exists and Wire.Equal matches it
                    // with the one sent.
                    lock (credentialsGate) known = credentials.TryGetValue(device, out string expected) && Wire.Equal(expected, token);
                    if (!known)
                    {
                        bool locked, invalidCode;
                        // The count is read before it is incremented, so attempts one to five are
                        // judged on counts 0 to 4 and the sixth is locked. Every unknown-device
                        // attempt counts, including one that then pairs.
                        lock (failures) { failures.TryGetValue(remote, out int count); locked = count >= 5; failures[remote] = count + 1; }
                        // An expired code, a wrong code and no code get the same "unauthorized"
                        // reply, and none is told apart to the phone. An empty code matches
                        // nothing, not even the code blanked by the last pairing.
                        invalidCode = DateTime.UtcNow > codeExpiry || pairing.Length == 0 || !Wire.Equal(code, pairing);
                        // locked applies even to a correct code, so an address with five failures
                        // cannot pair until NewCode clears the counts.
                        if (locked || invalidCode) { await Wire.Send(tls, 3, new { op = "unauthorized" }); return; }
                        token = Wire.Random(32);
                        // The code is checked again under the lock: when two connections race with
                        // the same code, only the first gets it and the second throws. Blanking
                        // the code makes it single-use.
                        lock (credentialsGate) { if (!Wire.Equal(code, pairing)) throw new IOException("Pairing code consumed"); code = ""; credentials[device] = token; SaveCredentials(); }
                        // NewCode touches the pair label, so it is marshalled to the UI thread;
                        // until it runs, the blank code lets no device pair.
                        BeginInvoke(new Action(NewCode));
                    }
                    // Only an idle host is claimed, and `active` records that this handler must
                    // release `current` later.
                    lock (gate) if (current == null) { current = tcp; active = true; }
                    if (!active) { await Wire.Send(tls, 3, new { op = "busy" }); return; }
                    // The token is the stored one or the newly issued one; the phone presents it
                    // on later connections instead of a code.
                    await Wire.Send(tls, 3, new { op = "ok", token, host = hostId });
                    BeginInvoke(new Action(delegate { state.Text = "iPhone 已连接 · 正在接收画面"; }));
                    while (!quitting)
                    {
                        Task<byte[]> framePending = Wire.Packet(tls);
                        Task frameDone = await Task.WhenAny(framePending, Task.Delay(15000));
                        if (frameDone != framePending) throw new IOException("Frame timeout");
                        packet = await framePending;
                        // On this path, packets other than type 2 are read and dropped without
                        // ending the session.
                        if (packet[0] == 2) AcceptFrame(packet);
                    }
                }
            }
            catch (Exception ex) { Log(ex.GetType().Name + ": " + ex.Message); }
            finally { if (active) lock (gate) { current = null; lastFrame = DateTime.MinValue; } tcp.Close(); slots.Release(); }
        }

        void AcceptFrame(byte[] packet)
        {
            // Bytes 1 and 2 must be the JPEG start-of-image marker, and the length check keeps
            // those indexes in range.
            if (packet.Length < 4 || packet[1] != 255 || packet[2] != 216) throw new IOException("Expected JPEG");
            Bitmap copy;
            using (MemoryStream stream = new MemoryStream(packet, 1, packet.Length - 1))
            using (Image image = Image.FromStream(stream))
            {
                if (image.Width > 1920 || image.Height > 1920) throw new IOException("Resolution too large");
                // The decoded image is copied into a new Bitmap because a GDI+ image read from a
                // stream needs that stream kept open.
                copy = new Bitmap(image);
            }
            lock (gate)
            {
                // The previous frame is disposed under the same lock the output thread clones
                // under, so it is never disposed mid-clone.
                if (latest != null) latest.Dispose();
                latest = copy; lastFrame = DateTime.UtcNow; latestAt = renderClock.Elapsed.TotalMilliseconds; frames++; frameReady.Set();
            }
        }

        /// <summary>
        /// The pipe allows one instance, and a fresh one is created for each connection. Type 2
        /// packets carry JPEG data and type 4 packets carry raw pixels; any other type ends the
        /// connection.
        /// </summary>
        async Task AcceptWeb()
        {
            var security = new PipeSecurity();
            // Inherited access rules are dropped, leaving the single allow rule for the current
            // user's SID as the pipe's only access.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            while (!quitting)
            {
                bool active = false;
                var pipe = new NamedPipeServerStream("PocketCamera.Web", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 65536, 65536, security);
                try
                {
                    // Wraps the pipe's Begin/End wait in a task so the loop can await a client.
                    await Task.Factory.FromAsync(pipe.BeginWaitForConnection, pipe.EndWaitForConnection, null);
                    lock (gate) { if (current == null) { current = pipe; active = true; } }
                    await Wire.Send(pipe, 3, new { op = active ? "ok" : "busy" });
                    // The continue still runs the finally, which disposes this pipe before the
                    // next instance is created.
                    if (!active) continue;
                    BeginInvoke(new Action(delegate { state.Text = "手机网页已连接 · 输出到 Pocket Camera"; }));
                    while (!quitting)
                    {
                        Task<byte[]> pending = Wire.Packet(pipe);
                        Task done = await Task.WhenAny(pending, Task.Delay(15000));
                        if (done != pending) throw new IOException("Web frame timeout");
                        byte[] packet = await pending;
                        if (packet[0] == 2) AcceptFrame(packet);
                        else if (packet[0] == 4) AcceptRawFrame(packet);
                        else throw new IOException("Invalid frame type");
                    }
                }
                catch (Exception ex) { if (!quitting) Log("Web bridge: " + ex.Message); }
                finally { if (active) lock (gate) { current = null; lastFrame = DateTime.MinValue; } pipe.Dispose(); }
            }
        }

        /// <summary>
        /// Bytes 1–2 and 3–4 are big-endian width and height: 0x07 0x80 gives 1920 and 0x04 0x38
        /// gives 1080. Only 1920×1080 is accepted, and then the packet must be exactly 5 +
        /// 1920×1080×4 = 8,294,405 bytes.
        /// </summary>
        void AcceptRawFrame(byte[] packet)
        {
            if (packet.Length < 5) throw new IOException("Invalid raw frame");
            int w = (packet[1] << 8) | packet[2], h = (packet[3] << 8) | packet[4];
            if (w != 1920 || h != 1080 || packet.Length != 5 + w * h * 4) throw new IOException("Invalid raw dimensions or length");
            Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            try {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
                // Rows are copied one at a time because the bitmap's Stride may differ from the
                // packed row length of w × 4 bytes.
                try { for (int y = 0; y < h; y++) Marshal.Copy(packet, 5 + y * w * 4, IntPtr.Add(data.Scan0, y * data.Stride), w * 4); }
                finally { bitmap.UnlockBits(data); }
                lock (gate) { if (latest != null) latest.Dispose(); latest = bitmap; lastFrame = DateTime.UtcNow; latestAt = renderClock.Elapsed.TotalMilliseconds; frames++; frameReady.Set(); }
                // Once `latest` owns the bitmap, the local is set to null so the finally disposes
                // it only when the hand-off did not happen.
                bitmap = null;
            } finally { if (bitmap != null) bitmap.Dispose(); }
        }

        /// <summary>
        /// A missing key yields "", which the length and empty-code checks then reject.
        /// </summary>
        static string Get(Dictionary<string, string> d, string key) { string v; return d.TryGetValue(key, out v) ? v : ""; }

        /// <summary>
        /// Runs on its own background thread until quitting. The waiting image is redrawn only when
        /// the license state changes, and displayedGate starts as null to force the first redraw.
        /// </summary>
        void OutputLoop()
        {
            // last starts at -1 so the first accepted frame always counts as new.
            long last = -1; bool fallback = false;
            bool? displayedGate = null;
            Queue<double> deltas = new Queue<double>();
            double previousTime = 0;
            using (Bitmap waiting = new Bitmap(1920, 1080))
            {
                using (Graphics graphics = Graphics.FromImage(waiting))
                {
                    graphics.Clear(Color.FromArgb(16, 24, 19));
                    using (Font font = new Font("Microsoft YaHei UI", 32)) graphics.DrawString("等待 iPhone 摄像头连接", font, Brushes.White, 500, 500);
                }
                while (!quitting)
                {
                    // Wakes on a new frame or after 33 ms (integer 1000/30), so the waiting image
                    // is still written at about 30 per second when nothing arrives.
                    frameReady.WaitOne(1000 / 30);
                    if (quitting) break;
                    bool allowed = licenseGate.Allowed;
                    if (displayedGate != allowed)
                    {
                        using (var graphics = Graphics.FromImage(waiting))
                        {
                            graphics.Clear(Color.FromArgb(16, 24, 19));
                            using (var font = new Font("Microsoft YaHei UI", 32))
                                graphics.DrawString(allowed ? "等待 iPhone 摄像头连接" : "请在 Pocket Camera 中激活授权", font, Brushes.White, 350, 500);
                        }
                        displayedGate = allowed;
                    }
                    Bitmap frame = null; long frameNumber = 0; double acceptedAt = 0; bool fresh;
                    try {
                        lock (gate) {
                            // A frame is fresh only when the license allows it, one exists and it
                            // arrived less than two seconds ago; otherwise the waiting image is
                            // written.
                            fresh = licenseGate.Allowed && latest != null && DateTime.UtcNow - lastFrame < TimeSpan.FromSeconds(2);
                            if (fresh && frames != last) { frame = (Bitmap)latest.Clone(); frameNumber = frames; acceptedAt = latestAt; }
                        }
                        // A fresh source with no new frame since the last write writes nothing
                        // this round; the finally still runs.
                        if (fresh && frame == null) continue;
                        // When Write returns false, this round updates no counters, timings,
                        // preview or stats.
                        if (!camera.Write(frame ?? waiting)) continue;
                        renderedFrames++;
                        double now = renderClock.Elapsed.TotalMilliseconds;
                        if (fresh)
                        {
                            last = frameNumber; outputNewFrames++;
                            // Only gaps between consecutive fresh writes are timed: the first
                            // fresh write after waiting-image output adds no gap. At most the last
                            // 120 gaps are kept.
                            if (previousTime > 0 && !fallback)
                            {
                                deltas.Enqueue(now - previousTime);
                                if (deltas.Count > 120) deltas.Dequeue();
                            }
                            previousTime = now;
                        }
                        fallback = !fresh;
                        // The 768×432 scaled copy is made on this thread and handed to the UI
                        // thread, which disposes the image it replaces. previewQueued is reset
                        // there, or here if BeginInvoke throws.
                        if (previewEnabled && Interlocked.CompareExchange(ref previewQueued, 1, 0) == 0)
                        {
                            Bitmap small = new Bitmap(frame ?? waiting, new Size(768, 432));
                            try
                            {
                                Action assign = delegate {
                                    try { Image old = preview.Image; preview.Image = small; if (old != null) old.Dispose(); }
                                    finally { Interlocked.Exchange(ref previewQueued, 0); }
                                };
                                BeginInvoke(assign);
                            }
                            catch { small.Dispose(); Interlocked.Exchange(ref previewQueued, 0); }
                        }
                        if ((DateTime.UtcNow - lastMetrics).TotalSeconds >= 1)
                        {
                            lastMetrics = DateTime.UtcNow;
                            long acceptedFrames; lock (gate) acceptedFrames = frames;
                            double[] ordered = deltas.ToArray(); Array.Sort(ordered);
                            // The p95 index is (n−1)×0.95 truncated: with 120 gaps it is 113 of
                            // the sorted array. Empty statistics report 0.
                            File.WriteAllText(PathFor("render-stats.json"), Wire.Json.Serialize(new {
                            version="0.5.2", width=1920, height=1080, renderedFrames, outputNewFrames,
                            acceptedFrames, elapsedMs=renderClock.ElapsedMilliseconds,
                            p95DeltaMs = ordered.Length > 0 ? ordered[(int)((ordered.Length - 1) * 0.95)] : 0,
                            maxDeltaMs = ordered.Length > 0 ? ordered[ordered.Length - 1] : 0,
                            oldestUsedAgeMs = fresh ? now - acceptedAt : 0 }));
                        }
                    } catch (Exception ex) { Log("Camera output: " + ex.Message); }
                    finally { if (frame != null) frame.Dispose(); }
                }
            }
        }
        /// <summary>
        /// Owning the named mutex for the whole Application.Run keeps a second launch in the same
        /// session out; that launch only shows a message and returns.
        /// </summary>
        [STAThread] public static void Main()
        {
            bool created;
            using (var mutex = new Mutex(true, @"Local\PocketCameraDesktop", out created))
            {
                if (!created) { MessageBox.Show("随行镜头已在运行，请双击系统托盘中的图标。"); return; }
                Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); Application.Run(new HostForm());
            }
        }
    }
}
