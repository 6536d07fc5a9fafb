/*
 * Tests the main window by running MainForm on its own STA thread with a message loop, against a
 * Service whose page is titled Posteingang and has a link that posts hide to the host. The test
 * thread touches the form only through Invoke and polls it with Until. Under the stub WebView2,
 * page links are LinkLabels that the tests can find and click. The window-state tests build forms
 * on the test thread without showing them.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

// Runs a MainForm on a UI thread of its own, as Main does.
sealed class Window : IDisposable {
    public Form Form;
    readonly Thread thread;

    /// <summary>
    /// Gives each form a fresh, unset auto-reset showSignal, so a Set left over from an earlier
    /// test cannot fire. MainForm is built with the start address as its only argument.
    /// </summary>
    public static Form NewMainForm(string url = "http://127.0.0.1:8025/") {
        Program.Set("showSignal", new EventWaitHandle(false, EventResetMode.AutoReset));
        return (Form)Activator.CreateInstance(Program.Assembly.GetType("MainForm", true), url);
    }

    public static void Call(Form form, string name) { form.GetType().GetMethod(name, Program.Any).Invoke(form, null); }

    public Window(string url = "http://127.0.0.1:8025/") {
        ManualResetEventSlim shown = new ManualResetEventSlim();
        thread = new Thread(() => {
            // Mono posts every thread's await continuations to the thread that made its first
            // control; point them at this one, as in the program, where there is only one.
            FieldInfo posts = typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", Program.Any);
            // Where the field is absent, nothing is changed.
            if (posts != null) { Control here = new Control(); here.CreateControl(); posts.SetValue(null, here); }
            Form = NewMainForm(url);
            Form.Shown += (s, e) => shown.Set();
            // The loop ends only on the ExitThread in Dispose, since a user close merely hides the
            // form.
            Application.Run(new ApplicationContext(Form));
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Waiting for Shown ensures that Form is set and has a handle before any Invoke.
        shown.Wait();
    }

    public T On<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void On(Action a) { Form.Invoke(a); }
    public WebView2 Web { get { return (WebView2)Form.GetType().GetField("web", Program.Any).GetValue(Form); } }
    public void Until(Func<bool> condition, string what) { Program.Until(() => On(condition), what); }

    public void Dispose() {
        // Mono now and then drops the quit that ExitThread posts, so it is posted again until the
        // thread ends.
        do On(() => Application.ExitThread()); while (!thread.Join(1000));
    }
}

public class WindowTests {
    const string Page = "<html><head><title>Posteingang</title></head><body>" +
        "<a href=\"javascript:chrome.webview.postMessage('hide')\">Ausblenden</a></body></html>";

    /// <summary>
    /// Searches the control tree depth first for a LinkLabel with exactly this text, and gives null
    /// when none has it.
    /// </summary>
    static LinkLabel Link(Control parent, string text) {
        foreach (Control c in parent.Controls) {
            LinkLabel found = c is LinkLabel && c.Text == text ? (LinkLabel)c : Link(c, text);
            if (found != null) return found;
        }
        return null;
    }

    [Fact]
    public void TheWindowTakesThePageTitle() {
        using (new Service(Page))
        using (Window w = new Window())
            w.Until(() => w.Form.Text == "Posteingang", "Titel der Seite");
    }

    [Fact]
    public void AnOutsideAddressIsCancelledAndTheServicePageStays() {
        using (Service service = new Service(Page))
        using (Service outside = new Service("<html><head><title>Fremd</title></head></html>", 8026))
        using (Window w = new Window("http://127.0.0.1:8025/start")) {
            w.Until(() => w.Form.Text == "Posteingang", "Titel der Seite");
            // No request may reach port 8026, and the title must stay; the 2.5 s sleep leaves time
            // for a load that must not happen.
            w.On(() => w.Web.CoreWebView2.Navigate("http://127.0.0.1:8026/"));
            Thread.Sleep(2500);
            Assert.Equal("Posteingang", w.On(() => w.Form.Text));
            Assert.Empty(outside.Requests);
            // The cancelled navigation is no failed load: the start page is not loaded again.
            Assert.Equal(1, service.Count("GET /start "));
        }
    }

    [Fact]
    public void ThePagesHideLinkHidesTheWindow() {
        using (new Service(Page))
        using (Window w = new Window()) {
            w.Until(() => Link(w.Web, "Ausblenden") != null, "Link der Seite");
            w.On(() => {
                LinkLabel link = Link(w.Web, "Ausblenden");
                // OnLinkClicked is protected, so it is called by reflection to click the link
                // without mouse input; the stub then sends hide as a web message.
                typeof(LinkLabel).GetMethod("OnLinkClicked", Program.Any)
                    .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
            });
            w.Until(() => !w.Form.Visible, "Fenster ausgeblendet");
        }
    }

    [Fact]
    public void AUserCloseOnlyHidesTheWindow() {
        using (new Service(Page))
        using (KeptFile state = new KeptFile(StateFile()))
        using (Window w = new Window()) {
            // A close on the UI thread must leave the form hidden but not disposed; KeptFile
            // restores the window-state file that a close may write.
            w.On(() => w.Form.Close());
            Assert.False(w.On(() => w.Form.Visible));
            Assert.False(w.Form.IsDisposed);
        }
    }

    static string StateFile() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pellato-Mail", "fenster.txt");
    }

    [Fact]
    public void TheSavedWindowStateComesBack() {
        using (new KeptFile(StateFile())) {
            using (Form f = Window.NewMainForm()) {
                // SaveState writes x;y;width;height followed by normal or max to fenster.txt, and
                // a new MainForm reads it back.
                f.Bounds = new Rectangle(30, 40, 500, 420);
                Window.Call(f, "SaveState");
            }
            Assert.Equal("30;40;500;420;normal", File.ReadAllText(StateFile()));
            using (Form f = Window.NewMainForm()) {
                Assert.Equal(new Rectangle(30, 40, 500, 420), f.Bounds);
                f.WindowState = FormWindowState.Maximized;
                Window.Call(f, "SaveState");
            }
            Assert.EndsWith(";max", File.ReadAllText(StateFile()));
            using (Form f = Window.NewMainForm())
                Assert.Equal(FormWindowState.Maximized, f.WindowState);

            // A position far off every screen is not restored; the form is centred instead.
            File.WriteAllText(StateFile(), "-9000;-9000;500;420;normal");
            using (Form f = Window.NewMainForm())
                Assert.Equal(FormStartPosition.CenterScreen, f.StartPosition);
        }
    }

    [Fact]
    public void APendingTargetIsOpenedOnceAndDeleted() {
        string pending = Path.Combine(Path.GetTempPath(), "balumail-oeffnen.txt");
        using (Service service = new Service(Page))
        using (Window w = new Window()) {
            w.Until(() => w.Form.Text == "Posteingang", "Titel der Seite");
            // Setting showSignal makes the running form open the address in the pending file once
            // and delete the file; the second Set, with no file, must cause no second request.
            File.WriteAllText(pending, "http://127.0.0.1:8025/offen");
            EventWaitHandle signal = (EventWaitHandle)Program.Get("showSignal");
            signal.Set();
            Program.Until(() => service.Count("GET /offen ") == 1, "Ziel geöffnet");
            Assert.False(File.Exists(pending));
            signal.Set();
            Thread.Sleep(500);
            Assert.Equal(1, service.Count("GET /offen "));
        }
    }
}
