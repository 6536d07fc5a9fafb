// Stand-in for the WebView2 control and its runtime where neither exists (Mono on Linux): a plain
// browser with only what Program.cs calls, in the real package's shapes. It loads a page by a
// plain GET and shows its address, its text without tags and its links; it runs no script, but
// a link that calls chrome.webview.postMessage('…') sends that message to the host.
// On Windows the real Microsoft.Web.WebView2 package is used instead.
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment {
        /// <summary>
        /// Always gives this fixed string, whether or not a runtime is installed; the real method
        /// reports the version of the installed WebView2 runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null) {
            return "1.0.0.0 (Platzhalter)";
        }

        /// <summary>
        /// Ignores the browser folder and the options and only makes the user data folder; the real
        /// method finds a browser runtime to use.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
                string userDataFolder = null, CoreWebView2EnvironmentOptions options = null) {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    /// <summary>
    /// Neither setting has any effect here, since the stub has no status bar and no developer
    /// tools.
    /// </summary>
    public class CoreWebView2Settings {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public enum CoreWebView2WebErrorStatus { Unknown, OperationCanceled }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess,
                CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.Unknown) {
            IsSuccess = isSuccess;
            WebErrorStatus = status;
        }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2 {
        readonly WinForms.WebView2 view;
        string address = "about:blank";
        int navigation;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string DocumentTitle { get; private set; } = "";

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public void Navigate(string uri) {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            // As in the real runtime, a navigation that the host cancels still completes, unsuccessfully.
            if (starting.Cancel) {
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return;
            }
            int id = ++navigation;
            // Only the newest navigation is shown; one that another has overtaken is dropped.
            Task.Run(() => Load(uri)).ContinueWith(t => view.BeginInvoke(new Action(() => {
                if (id == navigation) Show(uri, t.Result.Item1, t.Result.Item2);
            })));
        }

        static Tuple<bool, string> Load(string uri) {
            if (uri.StartsWith("about:")) return Tuple.Create(true, "");
            if (uri.StartsWith("data:")) return Tuple.Create(true, Uri.UnescapeDataString(uri.Substring(uri.IndexOf(',') + 1)));
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
                req.Proxy = null;
                // Reads every body as UTF-8 whatever charset the response names, and a failed load
                // always reports WebErrorStatus Unknown; the real runtime honours the page's
                // charset and reports a specific error status.
                using (WebResponse r = req.GetResponse())
                using (StreamReader sr = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                    return Tuple.Create(true, sr.ReadToEnd());
            } catch (Exception e) {
                return Tuple.Create(false, "<p>Seite nicht geladen: " + WebUtility.HtmlEncode(e.Message) + "</p>");
            }
        }

        void Show(string uri, bool success, string html) {
            address = uri;
            Match title = Regex.Match(html, "<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            string text = Regex.Replace(html, "<(script|style|title)\\b.*?</\\1>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<[^>]*>", " "), "\\s+", " ")).Trim();
            view.ShowPage(uri, text);
            foreach (Match a in Regex.Matches(html, "<a\\b([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline)) {
                Match href = Regex.Match(a.Groups[1].Value, "href\\s*=\\s*(?:\"([^\"]*)\"|'([^']*)')", RegexOptions.IgnoreCase);
                if (!href.Success) continue;
                string target = WebUtility.HtmlDecode(href.Groups[1].Success ? href.Groups[1].Value : href.Groups[2].Value);
                bool blank = Regex.IsMatch(a.Groups[1].Value, "target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);
                string label = WebUtility.HtmlDecode(Regex.Replace(a.Groups[2].Value, "<[^>]*>", "")).Trim();
                view.AddLink(label.Length > 0 ? label : target, () => Follow(target, blank));
            }
            string newTitle = title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value).Trim() : "";
            if (newTitle != DocumentTitle) {
                DocumentTitle = newTitle;
                DocumentTitleChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        void Follow(string href, bool blank) {
            if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase)) {
                Match m = Regex.Match(href, "chrome\\.webview\\.postMessage\\(\\s*(['\"])(.*?)\\1\\s*\\)");
                if (m.Success) WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(m.Groups[2].Value));
                return;
            }
            Uri resolved;
            if (!Uri.TryCreate(new Uri(address), href, out resolved)) return;
            // If NewWindowRequested is left unhandled, the stub opens the target in this same
            // view; the real control opens it in a new popup window.
            if (blank) {
                CoreWebView2NewWindowRequestedEventArgs request = new CoreWebView2NewWindowRequestedEventArgs(resolved.AbsoluteUri);
                NewWindowRequested?.Invoke(this, request);
                if (request.Handled) return;
            }
            Navigate(resolved.AbsoluteUri);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        readonly FlowLayoutPanel page = new FlowLayoutPanel {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, BackColor = Color.White };

        public WebView2() { Controls.Add(page); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Ignores the environment and has its core ready at once; the real control starts the
        /// browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }

        internal void ShowPage(string address, string text) {
            page.Controls.Clear();
            page.Controls.Add(new Label { Text = address, AutoSize = true, ForeColor = Color.DimGray });
            page.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(Math.Max(page.Width - 30, 200), 0) });
        }

        internal void AddLink(string label, Action follow) {
            LinkLabel link = new LinkLabel { Text = label, AutoSize = true };
            link.LinkClicked += (s, e) => follow();
            page.Controls.Add(link);
        }
    }
}
