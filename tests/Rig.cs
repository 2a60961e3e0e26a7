// Runs the built launcher (out/Launcher.exe) under Mono in a fresh copy of the start folder, with
// the stand-ins of stubs/, and talks HTTP to 127.0.0.1:5144 as the game does. Port 5144 is fixed,
// so the tests run one at a time and each ends the processes it started, by their id.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Owns one temporary copy of the out folder and every process started through Run, and Dispose
/// kills those processes and deletes the folder.
/// </summary>
sealed class Rig : IDisposable
{
    /// <summary>
    /// Goes four folders up from the test binary folder to reach out, so it depends on how deep the
    /// build output folder sits.
    /// </summary>
    static readonly string Out = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../out"));
    public static readonly HttpClient Http = new HttpClient();
    /// <summary>
    /// A new GUID per Rig gives each test its own folder, so copied files, configs and logs never
    /// collide between tests.
    /// </summary>
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// When this is null, Run removes DISPLAY from the child's environment so the child finds no
    /// display; StartXvfb sets it.
    /// </summary>
    public string Display;
    readonly List<Process> started = new List<Process>();
    public Process Launcher;
    public readonly Dictionary<string, Process> Servers = new Dictionary<string, Process>();
    /// <summary>
    /// Output lines arrive on a thread-pool thread through OutputDataReceived, so every access to
    /// this builder locks it.
    /// </summary>
    readonly StringBuilder output = new StringBuilder();

    public Rig(bool waitForPort = true)
    {
        // Passing false skips this wait.
        if (waitForPort) Until(() => !Listening(5144), 60, "port 5144 to be free");
        Directory.CreateDirectory(Dir);
        // Copies only the top-level files of out and leaves out any .cfg or .log, so no config or
        // log from an earlier build run carries over; Start writes the config itself.
        foreach (string file in Directory.GetFiles(Out).Where(f => !f.EndsWith(".cfg") && !f.EndsWith(".log")))
            File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
    }

    /// <summary>
    /// Returns an empty string until the log exists, so the Contains checks in Start simply stay
    /// false.
    /// </summary>
    public string Log => File.Exists(Path.Combine(Dir, "riffapi.log"))
        ? File.ReadAllText(Path.Combine(Dir, "riffapi.log")) : "";
    public string Output { get { lock (output) return output.ToString(); } }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port, which is read back and then released for
        // the caller to use.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static bool Listening(int port)
    {
        // A connect that is refused throws SocketException, which counts as nothing listening.
        try { using (new TcpClient("127.0.0.1", port)) return true; }
        catch (SocketException) { return false; }
    }

    /// <summary>
    /// Polls every 100 ms and checks done before the deadline, so it succeeds without sleeping if
    /// done is already true; after the time is up it throws TimeoutException naming what was
    /// awaited.
    /// </summary>
    public static void Until(Func<bool> done, double seconds, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("waited for " + what);
            Thread.Sleep(100);
        }
    }

    Process Run(string exe, string args, bool redirect = false)
    {
        var psi = new ProcessStartInfo(exe, args) { WorkingDirectory = Dir, UseShellExecute = false };
        psi.Environment["MONO_IOMAP"] = "all";
        // Points the config folder into Dir, which is where CacheSongs writes
        // config/Octane/DAT/cache.bin.
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
        if (Display != null) psi.Environment["DISPLAY"] = Display;
        else psi.Environment.Remove("DISPLAY");
        psi.RedirectStandardInput = psi.RedirectStandardOutput = redirect;
        var p = Process.Start(psi);
        // Recorded so Dispose can end the process even if the test fails first.
        started.Add(p);
        if (redirect)
        {
            // A null Data marks the end of the stream and is not appended.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            p.BeginOutputReadLine();
        }
        return p;
    }

    /// <summary>Starts a community server stand-in on a free port (or the given one) and returns its address.</summary>
    public string StartServer(int port = 0)
    {
        if (port == 0) port = FreePort();
        var p = Run("mono", Path.Combine(Dir, "CommunityServer.exe") + " " + port);
        Until(() => Listening(port), 20, "the community server");
        // Keyed by the same address that is returned, so a test can later look up and stop this
        // server.
        Servers["http://127.0.0.1:" + port] = p;
        return "http://127.0.0.1:" + port;
    }

    public void StartXvfb()
    {
        int n;
        // Picks a display number from 40 to 89 whose X socket file does not exist yet.
        do n = 40 + new Random().Next(50); while (File.Exists("/tmp/.X11-unix/X" + n));
        Run("Xvfb", ":" + n + " -nolisten tcp");
        // The socket file appearing is taken as the sign that Xvfb is ready for clients.
        Until(() => File.Exists("/tmp/.X11-unix/X" + n), 20, "Xvfb");
        Display = ":" + n;
    }

    public void Key(string key)
    {
        // Sends a separate down and up event, waits for each xdotool run to finish and pauses 300
        // ms after each.
        foreach (string action in new[] { "keydown", "keyup" })
        {
            var psi = new ProcessStartInfo("xdotool", action + " " + key) { UseShellExecute = false };
            psi.Environment["DISPLAY"] = Display;
            Process.Start(psi).WaitForExit();
            Thread.Sleep(300);
        }
    }

    /// <summary>
    /// Writes riffracer.cfg, starts Launcher.exe with args and waits until it serves the port or
    /// has found it taken.
    /// </summary>
    public Process Start(string config, string args = "--server-only")
    {
        File.WriteAllText(Path.Combine(Dir, "riffracer.cfg"), config);
        // On a second Start in the same Rig the old log is removed, so the wait below cannot match
        // a "Server started" line from the earlier launcher.
        if (Launcher != null) File.Delete(Path.Combine(Dir, "riffapi.log"));
        Launcher = Run("mono", Path.Combine(Dir, "Launcher.exe") + " " + args, true);
        Until(() => Launcher.HasExited || Log.Contains("Server started") || Log.Contains("already in use"), 30, "the launcher");
        return Launcher;
    }

    /// <summary>Waits up to 30 s for the process to end, then for the rest of its output.</summary>
    public static bool Exited(Process p)
    {
        if (!p.WaitForExit(30000)) return false;
        // WaitForExit with a timeout can return before redirected output is fully read; the call
        // without arguments also waits for that output.
        p.WaitForExit();
        return true;
    }

    public void Stop(Process p)
    {
        // Kills the whole process tree; an already ended process throws InvalidOperationException,
        // which is ignored.
        try { p.Kill(true); } catch (InvalidOperationException) { }
        p.WaitForExit();
        // Only for the launcher, waits until the port is released so the next Start can bind it.
        if (p == Launcher) Until(() => !Listening(5144), 30, "port 5144 to be free");
    }

    public void CacheSongs(params (string Blob, string Id)[] songs)
    {
        string dir = Path.Combine(Dir, "config", "Octane", "DAT");
        Directory.CreateDirectory(dir);
        // Each song becomes Blob, NUL, Id, NUL, all joined; with no songs the file is empty.
        File.WriteAllText(Path.Combine(dir, "cache.bin"), string.Concat(songs.Select(s => s.Blob + "\0" + s.Id + "\0")));
    }

    /// <summary>Sends one request to the launcher as the game does and returns the reply's status and body.</summary>
    public static (int Status, string Body) Call(string method, string path, string body = "", string headers = "")
    {
        using (var tcp = new TcpClient("127.0.0.1", 5144))
        {
            var stream = tcp.GetStream();
            // Content-Length counts UTF-8 bytes, not characters, so a body of "é" sends 2; each
            // entry in headers must end with CRLF itself.
            Write(stream, method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1:5144\r\n" + headers
                          + "Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\nConnection: close\r\n\r\n" + body);
            return Parse(ReadResponse(stream));
        }
    }

    public static void Write(Stream stream, string text)
    {
        byte[] data = Encoding.UTF8.GetBytes(text);
        stream.Write(data, 0, data.Length);
    }

    /// <summary>Reads one reply: the header lines, then as many body bytes as Content-Length says.</summary>
    public static string ReadResponse(Stream stream)
    {
        var head = new List<byte>();
        // Reads one byte at a time so that no body bytes are taken from the stream before
        // Content-Length is known.
        while (!Encoding.ASCII.GetString(head.ToArray()).EndsWith("\r\n\r\n"))
        {
            int b = stream.ReadByte();
            // The partial header goes into the exception message.
            if (b < 0) throw new EndOfStreamException(Encoding.ASCII.GetString(head.ToArray()));
            head.Add((byte)b);
        }
        string text = Encoding.ASCII.GetString(head.ToArray());
        // The match is case-sensitive; with no such header the body is read as zero bytes.
        var m = System.Text.RegularExpressions.Regex.Match(text, "Content-Length: (\\d+)");
        return text + Encoding.UTF8.GetString(ReadBytes(stream, m.Success ? int.Parse(m.Groups[1].Value) : 0));
    }

    public static byte[] ReadBytes(Stream stream, int count)
    {
        var data = new byte[count];
        // Read may return fewer bytes than asked, so it loops until count bytes are in; an end of
        // stream before that throws.
        for (int read = 0; read < count; )
        {
            int n = stream.Read(data, read, count - read);
            if (n <= 0) throw new EndOfStreamException();
            read += n;
        }
        return data;
    }

    public static (int Status, string Body) Parse(string response)
    {
        int split = response.IndexOf("\r\n\r\n");
        // The status is the second space-separated token, so "HTTP/1.1 404 Not Found" gives 404,
        // and the body is all text after the first blank line.
        return (int.Parse(response.Split(' ')[1]), response.Substring(split + 4));
    }

    public void Dispose()
    {
        // Covers the launcher, community servers and Xvfb alike, since all were started through
        // Run.
        foreach (var p in started)
        {
            try { p.Kill(true); } catch (InvalidOperationException) { }
            p.WaitForExit();
        }
        // An IOException while deleting is ignored so cleanup never fails the test.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>
/// A server for the forwarding tests: /health answers 200, every other request gets Status and a
/// JSON error, and the headers of the last one are kept.
/// </summary>
sealed class FakeServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly string Url = "http://127.0.0.1:" + Rig.FreePort();
    /// <summary>
    /// Volatile because a test sets it while the listener thread reads it.
    /// </summary>
    public volatile int Status = 200;
    public WebHeaderCollection Headers;

    public FakeServer()
    {
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        // A background thread, so it does not keep the test process alive.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    bool health = ctx.Request.Url.AbsolutePath == "/health";
                    // Requests to /health do not replace Headers, so the kept headers come from
                    // the last other request.
                    if (!health) Headers = (WebHeaderCollection)ctx.Request.Headers;
                    ctx.Response.StatusCode = health ? 200 : Status;
                    ctx.Response.ContentType = "application/json";
                    // With Status 503 the body is {"code":503,"error":"fake"}.
                    byte[] body = Encoding.UTF8.GetBytes("{\"code\":" + ctx.Response.StatusCode + ",\"error\":\"fake\"}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (HttpListenerException) { }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Closing the listener makes the blocked GetContext throw, and one of the two catches then
    /// ends the thread.
    /// </summary>
    public void Dispose() { listener.Close(); }
}
