/*
 * Gives the tests reflection access to the static members of the PellatoMail type, a way to put
 * back a user file after a test, and a local HTTP listener that plays the mail service. Tests wrap
 * KeptFile and Service in using blocks, so the file is restored and the port is freed even when an
 * assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Reaches the program's members, which are not public, as the program itself calls them.
static class Program {
    public static readonly Assembly Assembly = Assembly.Load("PellatoMail");
    public static readonly Type Type = Assembly.GetType("PellatoMail", true);
    public const BindingFlags Any = BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// The name must be unique among the type's methods, or GetMethod throws
    /// AmbiguousMatchException. The inner exception is rethrown so that tests see the program's own
    /// exception.
    /// </summary>
    public static object Call(string name, params object[] args) {
        try { return Type.GetMethod(name, Any).Invoke(null, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static object Get(string name) { return Type.GetField(name, Any).GetValue(null); }
    public static void Set(string name, object value) { Type.GetField(name, Any).SetValue(null, value); }

    /// <summary>
    /// Checks the condition every 50 ms and fails the test after ten seconds, naming what in the
    /// message.
    /// </summary>
    public static void Until(Func<bool> condition, string what) {
        for (DateTime end = DateTime.Now.AddSeconds(10); !condition(); Thread.Sleep(50))
            Assert.True(DateTime.Now < end, "nicht erreicht: " + what);
    }
}

// Keeps a file of the user's (the log, the window state) as it was before the test.
sealed class KeptFile : IDisposable {
    readonly string path;
    readonly byte[] before;

    public KeptFile(string path) {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // A missing file is remembered as null, so Dispose deletes whatever the test made.
        before = File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Dispose() {
        if (before != null) File.WriteAllBytes(path, before);
        else File.Delete(path);
    }
}

// Serves a page on a port of 127.0.0.1 in place of the mail service and records each request
// as "METHOD /path X-Token".
sealed class Service : IDisposable {
    readonly HttpListener listener = new HttpListener();
    /// <summary>
    /// Volatile because the test swaps the page while the listener thread reads it.
    /// </summary>
    public volatile string Page;
    public readonly List<string> Requests = new List<string>();

    public Service(string page, int port = 8025) {
        Page = page;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
        try {
            while (true) {
                HttpListenerContext c = listener.GetContext();
                // A request without X-Token leaves the line ending in a space, as in "GET / ".
                lock (Requests) Requests.Add(c.Request.HttpMethod + " " + c.Request.Url.AbsolutePath + " " + c.Request.Headers["X-Token"]);
                byte[] body = Encoding.UTF8.GetBytes(Page);
                c.Response.ContentType = "text/html; charset=utf-8";
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        } catch (Exception) { }
    }

    public int Count(string request) {
        lock (Requests) return Requests.FindAll(r => r == request).Count;
    }

    public void Dispose() { listener.Close(); }
}
