/*
 * Tests the program's static helpers through Program's reflection calls: command-line quoting, the
 * start address, launching the service script, checking and quitting the service, and the log. The
 * assembly attribute runs the tests one at a time, because they share port 8025, the program's
 * static fields and the user's files.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ProgramTests {
    const string Base = "http://127.0.0.1:8025/";

    [Fact]
    public void QuoteFollowsTheWindowsCommandLineRules() {
        Assert.Equal("--no-browser", Program.Call("Quote", "--no-browser"));
        Assert.Equal("\"\"", Program.Call("Quote", ""));
        Assert.Equal("\"x y\"", Program.Call("Quote", "x y"));
        Assert.Equal("\"a\tb\"", Program.Call("Quote", "a\tb"));
        Assert.Equal("\"sag \\\"hi\\\"\"", Program.Call("Quote", "sag \"hi\""));
        // Two backslashes before a quote become four, plus one that escapes the quote, five in
        // all.
        Assert.Equal("\"a\\\\\\\\\\\"b\"", Program.Call("Quote", "a\\\\\"b"));
        // A trailing backslash is doubled so it cannot escape the closing quote, while inner ones,
        // as in the next line, stay single.
        Assert.Equal("\"C:\\My Dir\\\\\"", Program.Call("Quote", "C:\\My Dir\\"));
        Assert.Equal("\"C:\\a b\\c\"", Program.Call("Quote", "C:\\a b\\c"));
    }

    [Fact]
    public void StartUrlCarriesTheMailTarget() {
        Assert.Equal(Base + "#mailto=mailto%3Aa%40b.example",
            Program.Call("StartUrl", (object)new[] { "--mailto", "mailto:a@b.example" }));
        // A --mailto value that is not a mailto address is dropped, which leaves the bare base
        // address.
        Assert.Equal(Base, Program.Call("StartUrl", (object)new[] { "--mailto", "http://x.example/" }));
        // The path is percent-encoded into the fragment: slashes as %2F and the space as %20.
        Assert.Equal(Base + "#eml=%2Ftmp%2Fa%20b.eml", Program.Call("StartUrl", (object)new[] { "--eml", "/tmp/a b.eml" }));
        Assert.Equal(Base, Program.Call("StartUrl", (object)new string[0]));
    }

    [Fact]
    public void LegacyStartRunsTheServiceOnItsOwn() {
        string dir = Path.Combine(Path.GetTempPath(), "pellato-test-" + Guid.NewGuid().ToString("N"));
        string record = Path.Combine(dir, "gestartet.txt");
        Directory.CreateDirectory(Path.Combine(dir, "python"));
        File.WriteAllText(Path.Combine(dir, "balumail.py"), "");
        string py = Path.Combine(dir, "python", "pythonw.exe");
        // The fake pythonw.exe is a shell script that writes its arguments and BALUMAIL_NOHOST to
        // a temporary file and then renames it, so Until never reads a half-written record.
        File.WriteAllText(py, "#!/bin/sh\nprintf '%s\\n' \"$@\" \"NOHOST=$BALUMAIL_NOHOST\" > \"" + record + ".neu\"\nmv \"" + record + ".neu\" \"" + record + "\"\n");
        Process.Start("chmod", "+x \"" + py + "\"").WaitForExit();
        object dirBefore = Program.Get("Dir");
        // Dir points at the fake folder and is put back in finally, so later tests see the
        // program's own value.
        Program.Set("Dir", dir);
        try {
            string script = Path.Combine(dir, "balumail.py");
            Assert.Equal(0, Program.Call("Main", (object)new[] { "--no-browser", "--show", "x y" }));
            Program.Until(() => File.Exists(record), "der Dienst startet");
            // --show is not passed on, "x y" arrives as one argument, and BALUMAIL_NOHOST is 1.
            // Without --no-browser, as below, --app is appended.
            Assert.Equal(new[] { script, "--no-browser", "x y", "NOHOST=1" }, File.ReadAllLines(record));

            File.Delete(record);
            Assert.Equal(0, Program.Call("Main", (object)new[] { "--port", "8030" }));
            Program.Until(() => File.Exists(record), "der Dienst startet");
            Assert.Equal(new[] { script, "--port", "8030", "--app", "NOHOST=1" }, File.ReadAllLines(record));
        } finally {
            Program.Set("Dir", dirBefore);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void BackendUpAsksTheService() {
        using (new Service("<html></html>"))
            Assert.True((bool)Program.Call("BackendUp"));
        Assert.False((bool)Program.Call("BackendUp"));
    }

    [Fact]
    public void QuitBackendSendsThePageToken() {
        // QuitBackend fetches the page without a token, takes BM_TOKEN from it and sends it as
        // X-Token to /api/quit; a page without a token gives no POST.
        using (Service service = new Service("<script>var BM_TOKEN = \"abc123\";</script>")) {
            Program.Call("QuitBackend");
            Assert.Equal(new[] { "GET / ", "POST /api/quit abc123" }, service.Requests);

            service.Requests.Clear();
            service.Page = "<html>kein Token</html>";
            Program.Call("QuitBackend");
            Assert.Equal(new[] { "GET / " }, service.Requests);
        }
    }

    [Fact]
    public void LogAppendsStampedLinesAndStartsAfreshWhenTooLong() {
        string log = (string)Program.Get("LogFile");
        using (new KeptFile(log)) {
            File.WriteAllText(log, "alt\n");
            Program.Call("Log", "hallo");
            string[] lines = File.ReadAllLines(log);
            Assert.Equal("alt", lines[0]);
            // Each line is the local time, two spaces and the message.
            Assert.Matches(new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d  hallo$"), lines[1]);

            // A log of 200001 characters is started anew and keeps only the new line.
            File.WriteAllText(log, new string('x', 200001));
            Program.Call("Log", "neu");
            Assert.EndsWith("  neu", Assert.Single(File.ReadAllLines(log)));
        }
    }
}
