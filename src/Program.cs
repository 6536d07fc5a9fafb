using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Threading;
using System.Threading.Tasks;

static class PellatoMail {
    public const int Port = 8025;
    public static readonly string Base = "http://127.0.0.1:" + Port + "/";
    public static string Dir = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string LogFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Pellato-Mail", "fenster-protokoll.txt");
    const string MutexName = "PellatoMail.Programmfenster";
    public const string ShowEvent = "PellatoMail.Fenster.Zeigen";
    static Mutex mutex;
    public static EventWaitHandle showSignal;

    // Argumente so zusammensetzen, wie Windows/CommandLine sie lesen: keine Spaces
    // am Wert -> unverändert, sonst Anführungszeichen (Sonderzeichen bleiben im Wert)
    public static string Quote(string a) {
        // Empty strings fall through to quoting and become "". Backslashes are only counted in b
        // and written out when the next character is known. For a b\ the loop builds "a b then the
        // tail doubles the one pending backslash, giving "a b\\"; a quote gets 2b+1 backslashes,
        // so say "hi" becomes "say \"hi\"".
        if (a.Length > 0 && a.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) return a;
        StringBuilder s = new StringBuilder("\"");
        int b = 0;
        foreach (char c in a) {
            if (c == '\\') { b++; }
            else if (c == '"') { s.Append('\\', b * 2 + 1); s.Append('"'); b = 0; }
            else { s.Append('\\', b); b = 0; s.Append(c); }
        }
        // Trailing backslashes are doubled so the closing quote is not read as escaped.
        s.Append('\\', b * 2);
        s.Append('"');
        return s.ToString();
    }

    /// <summary>
    /// Forwards every argument except --show to the backend, each quoted, and adds --app when no
    /// mode flag was given; e.g. --port 9000 becomes "--port 9000 --app". Returns the process exit
    /// code: 1 if the start failed.
    /// </summary>
    static int OldStyle(string[] args) {
        StringBuilder rest = new StringBuilder();
        bool modeGiven = false;
        foreach (string a in args) {
            if (a == "--app" || a == "--no-browser" || a == "--nach-update") modeGiven = true;
            if (a != "--show") rest.Append(' ').Append(Quote(a));
        }
        if (!modeGiven) rest.Append(" --app");
        if (!StartBackend(rest.ToString().Trim(), true)) return 1;
        return 0;
    }

    static bool HasWebView2() {
        // An empty version string or any exception, such as a missing runtime, counts as no
        // WebView2.
        try { return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch { return false; }
    }

    static string Arg(string[] args, string name) {
        // The first match wins, and a name in the last position has no value, so it yields null.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
        return null;
    }
    static string StartUrl(string[] args) {
        string m = Arg(args, "--mailto");
        // Only values with a case-insensitive mailto: prefix are used. The value is escaped into
        // the fragment, e.g. mailto:x gives Base + "#mailto=mailto%3Ax".
        if (m != null && m.ToLower().StartsWith("mailto:")) return Base + "#mailto=" + Uri.EscapeDataString(m);
        string e = Arg(args, "--eml");
        if (e != null) return Base + "#eml=" + Uri.EscapeDataString(e);
        return Base;
    }

    /// <summary>
    /// True only for HTTP 200 within 1.5 s. Proxy is null so the loopback request goes direct, and
    /// any error status throws and maps to false.
    /// </summary>
    public static bool BackendUp() {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base);
            req.Timeout = 1500;
            req.Proxy = null;
            using (HttpWebResponse r = (HttpWebResponse)req.GetResponse())
                return r.StatusCode == HttpStatusCode.OK;
        } catch { return false; }
    }

    public static string Token() {
        try {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base);
            req.Timeout = 3000;
            req.Proxy = null;
            using (WebResponse r = req.GetResponse())
            using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8)) {
                // The token is scraped from the start page's HTML; null when the pattern is absent
                // or the request fails.
                Match m = Regex.Match(sr.ReadToEnd(), "BM_TOKEN = \"([^\"]+)\"");
                return m.Success ? m.Groups[1].Value : null;
            }
        } catch { return null; }
    }

    /// <summary>
    /// Without a token nothing is sent. All errors are swallowed, and QuitAll waits at most 5 s for
    /// this.
    /// </summary>
    public static void QuitBackend() {
        try {
            string tok = Token();
            if (tok == null) return;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Base + "api/quit");
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Headers["X-Token"] = tok;
            req.Timeout = 4000;
            req.Proxy = null;
            byte[] body = Encoding.UTF8.GetBytes("{}");
            using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            req.GetResponse().Close();
        } catch { }
    }

    /// <summary>
    /// Needs the bundled pythonw.exe and script under Dir, or shows an error and returns false. The
    /// process is not waited on, so true means it was launched, not that it is serving yet.
    /// </summary>
    public static bool StartBackend(string extra, bool noHost = false) {
        string py = Path.Combine(Dir, "python", "pythonw.exe");
        string script = Path.Combine(Dir, "balumail.py");
        if (!File.Exists(py) || !File.Exists(script)) {
            MessageBox.Show("Pellato-Mail ist unvollständig installiert. Bitte neu installieren.", "Pellato-Mail", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        // UseShellExecute must be false for the EnvironmentVariables change below to apply.
        ProcessStartInfo psi = new ProcessStartInfo(py, Quote(script) + " " + extra) {
            UseShellExecute = false, WorkingDirectory = Dir, CreateNoWindow = true };
        if (noHost) psi.EnvironmentVariables["BALUMAIL_NOHOST"] = "1";
        try { Process.Start(psi); return true; }
        catch (Exception e) {
            MessageBox.Show("Pellato-Mail konnte nicht gestartet werden:\n" + e.Message, "Pellato-Mail", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }

    /// <summary>
    /// All errors are swallowed because this runs inside the exception handlers. Once the file
    /// passes 200000 bytes it is deleted, so the log starts over instead of growing.
    /// </summary>
    public static void Log(string msg) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
            if (File.Exists(LogFile) && new FileInfo(LogFile).Length > 200000) File.Delete(LogFile);
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine,
                Encoding.UTF8);
        } catch { }
    }

    [STAThread]
    static int Main(string[] args) {
        // Routes UI-thread exceptions to ThreadException, where they are logged, instead of the
        // default dialog.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (s, e) => Log("Fehler (Oberfläche): " + e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (s, e) => Log("Fehler (schwer): " + e.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (s, e) => {
            Log("Fehler (Aufgabe): " + e.Exception);
            e.SetObserved();
        };
        Log("Start " + string.Join(" ", args));
        // Legacy flags skip the single-instance check entirely.
        if (Array.IndexOf(args, "--no-browser") >= 0 || Array.IndexOf(args, "--port") >= 0)
            return OldStyle(args);
        bool first;
        // first is true only in the process that created the mutex; the event name is shared, so
        // every instance opens the same event.
        mutex = new Mutex(true, MutexName, out first);
        showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEvent);
        if (!first) {
            string mt = Arg(args, "--mailto"), em = Arg(args, "--eml");
            // The temp file is written only when there is something to open; the running window's
            // OpenPending reads and deletes it.
            if (mt != null || em != null) try {
                File.WriteAllText(Path.Combine(Path.GetTempPath(), "balumail-oeffnen.txt"), StartUrl(args), Encoding.UTF8);
            } catch { }
            showSignal.Set(); // läuft schon -> das vorhandene Fenster nach vorn holen
            return 0;
        }
        // Without the WebView2 runtime the backend's own app mode is used instead.
        if (Array.IndexOf(args, "--no-browser") >= 0 || Array.IndexOf(args, "--port") >= 0 || !HasWebView2())
            return OldStyle(args);
        // A running backend is reused. A freshly started one may not be serving yet; the
        // navigation retries in InitWeb cover that gap.
        if (!BackendUp() && !StartBackend("--no-browser", false)) return 1;

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        MainForm form = new MainForm(StartUrl(args));
        Application.Run(new ApplicationContext(form));
        GC.KeepAlive(mutex);
        return 0;
    }
}

/// <summary>
/// Closing the window only hides it to the tray; the process ends through QuitAll, the watchdog, or
/// a non-user close reason.
/// </summary>
class MainForm : Form {
    readonly WebView2 web;
    readonly NotifyIcon tray;
    readonly System.Windows.Forms.Timer watch;
    readonly string startUrl;
    /// <summary>
    /// quitting tells a real exit from a hide; initStarted stops InitWeb from running twice.
    /// downCount counts consecutive failed polls and failCount consecutive failed page loads.
    /// </summary>
    bool quitting, initStarted;
    int downCount, failCount;
    readonly string stateFile;

    public MainForm(string url) {
        web = new WebView2();
        tray = new NotifyIcon();
        watch = new System.Windows.Forms.Timer();
        stateFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellato-Mail", "fenster.txt");
        startUrl = url;
        Text = "Pellato-Mail";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1500, 900);
        MinimumSize = new Size(480, 400);
        // Runs after the default size and centering are set, so saved bounds override them only
        // when they are valid.
        LoadState();

        web.Dock = DockStyle.Fill;
        Controls.Add(web);

        tray.Icon = Icon;
        tray.Text = "Pellato-Mail";
        tray.Visible = true;
        ContextMenuStrip menu = new ContextMenuStrip();
        menu.Items.Add("Pellato-Mail öffnen", null, (s, e) => ShowWindow());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Beenden", null, (s, e) => QuitAll());
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) ShowWindow(); };

        // An auto-reset event releases one wait per Set, so each later launch triggers one
        // OpenPending plus ShowWindow on the UI thread. BeginInvoke errors, such as no handle yet,
        // are swallowed; IsBackground keeps this thread from holding the process open.
        Thread t = new Thread(() => {
            while (true) {
                PellatoMail.showSignal.WaitOne();
                try { this.BeginInvoke(new Action(() => { OpenPending(); ShowWindow(); })); }
                catch { }
            }
        }) { IsBackground = true };
        t.Start();

        watch.Interval = 3000;
        // The poll runs on the thread pool so the 1.5 s timeout never blocks the UI. Ten misses at
        // 3 s each is the 30 s in the log line; one success resets the count.
        watch.Tick += (s, e) => Task.Run(() => PellatoMail.BackendUp()).ContinueWith(up => {
            if (up.Result) { downCount = 0; return; }
            if (++downCount >= 10) this.BeginInvoke(new Action(() => {
                PellatoMail.Log("Dienst seit 30 s nicht erreichbar – Fenster wird beendet");
                quitting = true; tray.Visible = false; Application.Exit(); }));
        });
        watch.Start();
        // Deferred to Load so the window handle exists before the view is created.
        Load += async (s, e) => await InitWeb();
    }

    async Task InitWeb() {
        // initStarted is set before the first await, so a ShowWindow call during creation returns
        // at once.
        if (web.CoreWebView2 != null || initStarted) return;
        initStarted = true;
        string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellato-Mail", "WebView2");
        // Browser data lives under LocalApplicationData; the null browser folder selects the
        // installed runtime.
        CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, profile, null);
        await web.EnsureCoreWebView2Async(env);
        CoreWebView2 cw = web.CoreWebView2;
        cw.Settings.IsStatusBarEnabled = false;
        cw.Settings.AreDevToolsEnabled = false;
        cw.DocumentTitleChanged += (s, e) => this.Text = string.IsNullOrEmpty(cw.DocumentTitle) ? "Pellato-Mail" : cw.DocumentTitle;
        cw.NewWindowRequested += (s, e) => {
            e.Handled = true;
            // Local pop-ups reuse this view; any other target goes to OpenExternal.
            if (e.Uri.StartsWith(PellatoMail.Base)) cw.Navigate(e.Uri);
            else OpenExternal(e.Uri);
        };
        cw.NavigationStarting += (s, e) => {
            // Only the backend, about: and data: pages may load here; everything else is cancelled
            // and passed to the system.
            if (e.Uri.StartsWith(PellatoMail.Base) || e.Uri.StartsWith("about:") || e.Uri.StartsWith("data:")) return;
            e.Cancel = true;
            OpenExternal(e.Uri);
        };
        cw.NavigationCompleted += async (s, e) => {
            if (e.IsSuccess) { failCount = 0; return; }
            // A cancelled navigation (an outside address, or one that a newer one overtook) is no
            // failed load and is not retried.
            if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            // 40 retries at 1.5 s is about 60 s. Each retry loads startUrl, not the page that
            // failed.
            if (++failCount > 40) return; // ~60 s
            await Task.Delay(1500);
            cw.Navigate(startUrl);
        };
        // Only the strings quit and hide act; any other message is ignored.
        cw.WebMessageReceived += (s, e) => {
            string msg = e.TryGetWebMessageAsString();
            if (msg == "quit") QuitAll();
            else if (msg == "hide") Hide();
        };
        cw.Navigate(startUrl);
    }

    /// <summary>
    /// Only absolute http, https and mailto URIs reach the shell; anything else is dropped
    /// silently.
    /// </summary>
    static void OpenExternal(string uri) {
        Uri u;
        if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) return;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeMailto) return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); } catch { }
    }

    /// <summary>
    /// The file is deleted before navigating so a target opens once; if it lacks the Base prefix or
    /// the view is not ready, the target is dropped.
    /// </summary>
    void OpenPending() {
        string f = Path.Combine(Path.GetTempPath(), "balumail-oeffnen.txt");
        try {
            if (!File.Exists(f)) return;
            string target = File.ReadAllText(f, Encoding.UTF8).Trim();
            File.Delete(f);
            if (target.StartsWith(PellatoMail.Base) && web.CoreWebView2 != null)
                web.CoreWebView2.Navigate(target);
        } catch { }
    }

    /// <summary>
    /// Restores a minimized window and starts view creation if it has not happened yet; the task is
    /// not awaited.
    /// </summary>
    void ShowWindow() {
        if (!Visible) Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        BringToFront();
        if (web.CoreWebView2 == null) InitWeb();
    }

    /// <summary>
    /// quitting is set first so OnFormClosing lets the close through. The backend is given up to 5
    /// s to stop before the message loop ends.
    /// </summary>
    void QuitAll() {
        PellatoMail.Log("Beenden angefordert");
        quitting = true;
        SaveState();
        tray.Visible = false;
        Task.Run(() => PellatoMail.QuitBackend()).Wait(5000);
        Application.Exit();
    }

    /// <summary>
    /// The user's close button hides to the tray; other reasons, such as Application.Exit or
    /// Windows shutdown, close for real. The window state is saved either way.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        PellatoMail.Log("Schließen: " + e.CloseReason + (quitting ? " (Beenden)" : ""));
        SaveState();
        if (!quitting && e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            Hide();
        } else {
            tray.Visible = false;
            base.OnFormClosing(e);
        }
    }

    /// <summary>
    /// The format is x;y;w;h;max|normal, e.g. 100;50;1200;800;max. Bounds apply only if they meet
    /// some screen's working area, so a window saved on a missing monitor opens centered. A missing
    /// or malformed file throws and the defaults stay.
    /// </summary>
    void LoadState() {
        try {
            string[] p = File.ReadAllText(stateFile).Split(';');
            Rectangle r = new Rectangle(int.Parse(p[0]), int.Parse(p[1]), int.Parse(p[2]), int.Parse(p[3]));
            foreach (Screen sc in Screen.AllScreens)
                if (sc.WorkingArea.IntersectsWith(r)) {
                    StartPosition = FormStartPosition.Manual;
                    Bounds = r;
                    break;
                }
            if (p.Length > 4 && p[4] == "max") WindowState = FormWindowState.Maximized;
        } catch { }
    }
    /// <summary>
    /// A minimized window is not saved. For a maximized one RestoreBounds keeps the normal size,
    /// and max is stored beside it.
    /// </summary>
    void SaveState() {
        try {
            if (WindowState == FormWindowState.Minimized) return;
            Rectangle r = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
            File.WriteAllText(stateFile, r.X + ";" + r.Y + ";" + r.Width + ";" + r.Height + ";" +
                (WindowState == FormWindowState.Maximized ? "max" : "normal"));
        } catch { }
    }
}
