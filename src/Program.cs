/*
 * Stands between the game and its online service: a loopback HTTP/1.1 listener parses each request
 * by hand and forwards it to the current community server. When forwarding is off or fails at the
 * network level, it answers from fixed local JSON in Route. Main runs a fixed order: rewrite the
 * server string in the game's network DLL, read the config into the server list, start the
 * optional recorder, probe the servers, then listen, launch the game and wait for its exit.
 * Handler threads share remoteUrl and remoteDownUntil, which Forward and ProbeRemote update for
 * failover and a 60-second offline window. Every exchange passes through RecordTraffic, which
 * writes files and JSON lines into the session folder when recording is on.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Diagnostics;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;

class Program
{
    /// <summary>
    /// Loopback port that StartServer listens on; the same number appears in the address that
    /// EnsureDllPatched writes into the DLL, so both must change together.
    /// </summary>
    const int Port = 5144;
    // Community network. Probed on startup, first server to answer wins.
    // Leave "server" at "auto" in riffracer.cfg unless a server stops working, then pin it there:
    //   server = http://203.0.113.11          (pin, no auto discovery)
    //   server = http://203.0.113.20, http://203.0.113.21
    //   server = offline                      (force offline mode)
    static readonly string[] DefaultServers = new[] {
        "http://203.0.113.10",
        "http://203.0.113.11",
    };
    /// <summary>
    /// Ordered, duplicate-free candidate list built by LoadConfig; empty means offline. Forward
    /// fails over through it in order, and ForwardTo rewrites the file URLs of every entry.
    /// </summary>
    static string[] servers = new string[0];
    const string LauncherVersion = "2.3";
    /// <summary>
    /// Sent as X-Parse-Application-Id on every forwarded request; HandleClient never collects the
    /// game's own application id header, so this value is always the one used.
    /// </summary>
    const string AppId = "YOUR_APP_ID";
    /// <summary>
    /// Base address substituted into forwarded JSON so file URLs lead back to this listener.
    /// </summary>
    static readonly string LocalUrl = "http://127.0.0.1:" + Port;
    /// <summary>
    /// UTC moment before which UseRemote refuses to forward; it is set 60 seconds ahead after all
    /// servers fail, so requests get local answers until it passes and forwarding is tried again
    /// after that.
    /// </summary>
    static DateTime remoteDownUntil = DateTime.MinValue;
    /// <summary>
    /// Server currently forwarded to, or null when the config leaves no servers. Volatile because
    /// handler threads, the Music delegate and failover read and replace it concurrently.
    /// </summary>
    static volatile string remoteUrl;
    /// <summary>
    /// Cleared only when Main stops its own listener; the accept loop, the connection loops and the
    /// key-poll thread all stop on it.
    /// </summary>
    static volatile bool keepRunning = true;
    static TcpListener serverListener;
    static readonly object logLock = new object();
    static readonly Random random = new Random();
    /// <summary>
    /// Null disables Log entirely, which happens when neither log location can be written.
    /// </summary>
    static string logPath;
    /// <summary>
    /// Set by the record key in LoadConfig; StartRecorder does nothing unless it is true.
    /// </summary>
    static bool recordEnabled;
    /// <summary>
    /// Folder for this session's recordings; it stays null when recording is off or no folder could
    /// be created, and Rec, RecFile and RecordTraffic return at once in that case.
    /// </summary>
    static string sessionDir;
    static readonly object recLock = new object();

    /// <summary>
    /// Win32 key state query used by the recorder's hotkey thread; it reads the global keyboard
    /// state, so marks work while the game has focus.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetAsyncKeyState(int vKey);

    // ---------------------------------------------------------- session recorder
    // Writes what the game sends and what the server answers into a
    // timestamped folder:
    //   up_/down_<name>.bin     exact track analysis payloads
    //   up_/down_<name>.ghost   exact ghost payloads
    //   events.jsonl            session start, scores, ghost uploads, race loads,
    //                           track lookups and marks
    // F9 / F10 add "bad" / "good" marks at the current time.

    static string JsonStr(string s)
    {
        // Serializing a string yields a quoted JSON literal with escapes, ready to paste into a
        // hand-built line; null becomes an empty string literal.
        return new JavaScriptSerializer().Serialize(s == null ? "" : s);
    }

    /// <summary>
    /// Appends one JSON object per line: a local millisecond timestamp, the type, then extraJson
    /// pasted verbatim. Callers must therefore pass already-valid comma-separated members without
    /// braces; for example type mark with extraJson "key":"F9" gives
    /// {"t":"…","type":"mark","key":"F9"}. Write errors are swallowed so recording cannot break
    /// request handling.
    /// </summary>
    static void Rec(string type, string extraJson)
    {
        if (sessionDir == null) return;
        try
        {
            string line = "{\"t\":\"" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fff") + "\","
                        + "\"type\":\"" + type + "\""
                        + (string.IsNullOrEmpty(extraJson) ? "" : "," + extraJson) + "}\r\n";
            // Handler threads and the key thread write concurrently; the lock keeps whole lines
            // from interleaving in the file.
            lock (recLock)
            {
                // UTF-8 without a byte-order mark, so every line, including the first, parses as
                // plain JSON.
                File.AppendAllText(Path.Combine(sessionDir, "events.jsonl"), line,
                                   new UTF8Encoding(false));
            }
        }
        catch { }
    }

    /// <summary>
    /// Saves a payload in the session folder and returns the file name actually used. It returns
    /// null when there is nothing to save, recording is off or the write fails, and the caller
    /// records that null as an empty name.
    /// </summary>
    static string RecFile(string name, byte[] data)
    {
        if (sessionDir == null || data == null || data.Length == 0) return null;
        // The name comes from the request path, so characters not allowed in file names are
        // replaced; for example a colon in the name becomes an underscore.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        try
        {
            // WriteAllBytes overwrites, so a later payload with the same name replaces the earlier
            // file.
            File.WriteAllBytes(Path.Combine(sessionDir, name), data);
            return name;
        }
        catch { return null; }
    }

    /// <summary>
    /// Creates the timestamped session folder and starts the hotkey thread; it must run after
    /// LoadConfig, which sets recordEnabled.
    /// </summary>
    static void StartRecorder(string baseDir)
    {
        if (!recordEnabled) return;
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        // The game folder is tried first and the per-user local application data folder second;
        // the first location where the folder can be created is used.
        foreach (string root in new[] { Path.Combine(baseDir, "sessions"),
                                        Path.Combine(Environment.GetFolderPath(
                                            Environment.SpecialFolder.LocalApplicationData),
                                            "RiffApiLocal", "sessions") })
        {
            try
            {
                string dir = Path.Combine(root, stamp);
                Directory.CreateDirectory(dir);
                sessionDir = dir;
                break;
            }
            catch { }
        }
        // Both locations failed, so recording stays off for the whole run.
        if (sessionDir == null) return;
        Log("Recording session to " + sessionDir);
        Rec("session_start", "\"launcher\":\"" + LauncherVersion + "\"");

        // F9 = bad point, F10 = good point
        new Thread(delegate() {
            // The thread polls every 10 ms and records a mark only on the change from not pressed
            // to pressed, comparing with the previous state in f9 and f10, so holding a key gives
            // one mark.
            bool f9 = false, f10 = false;
            while (keepRunning)
            {
                // 0x78 and 0x79 are the Win32 virtual-key codes of F9 and F10. The mask tests the
                // high bit (down now) and the low bit (pressed since the previous query), so a tap
                // shorter than the 10 ms poll can still register.
                bool n9 = (GetAsyncKeyState(0x78) & 0x8001) != 0;
                bool n10 = (GetAsyncKeyState(0x79) & 0x8001) != 0;
                if (n9 && !f9) Rec("mark", "\"key\":\"F9\",\"meaning\":\"bad\"");
                if (n10 && !f10) Rec("mark", "\"key\":\"F10\",\"meaning\":\"good\"");
                f9 = n9; f10 = n10;
                Thread.Sleep(10);
            }
        }) { IsBackground = true }.Start();
    }

    // ------------------------------------------------------------- traffic tap
    static void RecordTraffic(string method, string url, byte[] reqBody, int status, byte[] resp)
    {
        // Classifies one finished exchange by path and method and records only the kinds listed
        // above; anything else is ignored. Exceptions are logged rather than thrown, so a body
        // that cannot be recorded never aborts the reply.
        if (sessionDir == null) return;
        try
        {
            // The query string is dropped and fileName is the last path segment; for example
            // /files/abc.ghost?x=1 gives path /files/abc.ghost and fileName abc.ghost.
            string path = url.Split('?')[0];
            string fileName = path.Substring(path.LastIndexOf('/') + 1);

            // track files: body = what the game requests, response = the file itself
            if (path.StartsWith("/files/"))
            {
                // For uploads the game's request body is the payload; for downloads the response
                // is.
                bool up = method == "POST" || method == "PUT";
                byte[] data = up ? reqBody : resp;
                // Failed transfers and file types other than .bin and .ghost are not recorded.
                if (status >= 400 || !(fileName.EndsWith(".bin") || fileName.EndsWith(".ghost"))) return;
                string kind = fileName.EndsWith(".bin") ? "track_analysis" : "ghost";
                // For example a GET of /files/abc.bin is saved as down_abc.bin and logged as
                // track_analysis with dir download.
                string saved = RecFile((up ? "up_" : "down_") + fileName, data);
                Rec(kind, "\"dir\":\"" + (up ? "upload" : "download") + "\","
                        + "\"file\":" + JsonStr(saved) + ",\"bytes\":" + data.Length);
                return;
            }

            if (!path.StartsWith("/classes/")) return;
            string rest = path.Substring("/classes/".Length);
            // Only the class name matters, so /classes/Track/abc is dispatched as Track.
            string className = rest.Split('/')[0];

            // Score, ghost and track bodies are pasted in as raw JSON values rather than quoted
            // strings. A ghost GET counts as a race load, and its query is kept unescaped as a
            // string. Track lookups are recorded only when the response is under 64 KiB.
            if (className == "Score" && method == "POST")
                Rec("score", "\"body\":" + Encoding.UTF8.GetString(reqBody));
            else if (className == "ghost_v18" && method == "POST")
                Rec("ghost_meta", "\"body\":" + Encoding.UTF8.GetString(reqBody));
            else if (className == "ghost_v18" && method == "GET")
                Rec("race_load", "\"query\":" + JsonStr(Uri.UnescapeDataString(url)));
            else if (className == "Track" && method == "POST")
                Rec("track_new", "\"body\":" + Encoding.UTF8.GetString(reqBody) + ","
                                 + "\"response\":" + Encoding.UTF8.GetString(resp));
            else if (className == "Track" && method == "GET" && resp.Length < 64 * 1024)
                Rec("track_lookup", "\"response\":" + Encoding.UTF8.GetString(resp));
        }
        catch (Exception ex) { Log("Recorder error: " + ex.Message); }
    }

    // --------------------------------------------------------------- helpers
    static string GenerateRandomString(int length)
    {
        const string chars = "abcdefghijklmnopqrstuvwxyz";
        var sb = new StringBuilder(length);
        // System.Random is not thread-safe, so the shared instance is locked while handler threads
        // draw letters for object ids.
        lock (random)
        {
            for (int i = 0; i < length; i++)
                sb.Append(chars[random.Next(chars.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Appends a time-stamped line to the log. It does nothing when logPath is null and swallows
    /// write errors, so logging never disturbs request handling.
    /// </summary>
    static void Log(string msg)
    {
        if (logPath == null) return;
        try
        {
            lock (logLock)
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + msg + "\r\n", Encoding.UTF8);
            }
        }
        catch { }
    }

    // -------------------------------------------------------------- server
    static bool IsPortInUse(int port)
    {
        // Detects another instance already serving the port: a loopback connect that completes
        // within 300 ms means something is listening. A refused or slow connect, or any exception,
        // counts as free.
        try
        {
            using (var probe = new TcpClient())
            {
                var ar = probe.BeginConnect(IPAddress.Loopback, port, null, null);
                bool ok = ar.AsyncWaitHandle.WaitOne(300);
                if (ok)
                {
                    probe.EndConnect(ar);
                    return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Binds to loopback only, so the listener is reachable from this machine alone. Returns false
    /// when the bind fails, and Main then runs without its own listener.
    /// </summary>
    static bool StartServer()
    {
        try
        {
            serverListener = new TcpListener(IPAddress.Loopback, Port);
            serverListener.Start();
        }
        catch (Exception ex)
        {
            Log("Failed to start server: " + ex.Message);
            return false;
        }
        // Accepts on a background thread and hands each connection to the thread pool, so one slow
        // client does not block others. When Main stops the listener, AcceptTcpClient throws and
        // the loop exits because keepRunning is false; other accept errors just retry.
        var t = new Thread(delegate()
        {
            while (keepRunning)
            {
                try
                {
                    var client = serverListener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate(object state)
                    {
                        try { HandleClient((TcpClient)state); }
                        catch (Exception e) { Log("Handler error: " + e.Message); }
                    }, client);
                }
                catch
                {
                    if (!keepRunning) return;
                }
            }
        });
        t.IsBackground = true;
        t.Start();
        Log("Server started on 127.0.0.1:" + Port);
        return true;
    }

    /// <summary>
    /// Reads one line byte by byte, dropping every carriage return, stopping at a line feed and
    /// mapping each byte straight to a char, which fits ASCII headers. Returns null only at end of
    /// stream with nothing read, so an empty string means a blank line. Reading single bytes leaves
    /// the body that follows in the stream for ReadExactly.
    /// </summary>
    static string ReadLine(Stream stream)
    {
        var sb = new StringBuilder();
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) return sb.Length > 0 ? sb.ToString() : null;
            if (b == '\n') break;
            if (b != '\r') sb.Append((char)b);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Reads up to length bytes in 64 KiB pieces; if the peer closes early, the shorter data read
    /// so far is returned rather than an error.
    /// </summary>
    static byte[] ReadExactly(Stream stream, long length)
    {
        var ms = new MemoryStream();
        byte[] buf = new byte[65536];
        long remaining = length;
        while (remaining > 0)
        {
            int read = stream.Read(buf, 0, (int)Math.Min(buf.Length, remaining));
            if (read <= 0) break;
            ms.Write(buf, 0, read);
            remaining -= read;
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Decodes a chunked body. Each size line is hexadecimal with optional extensions after a
    /// semicolon; for example 1a;x=y gives 26 bytes, and the line ending after the data is consumed
    /// by the following ReadLine. A zero size ends the body, and trailer lines up to the blank line
    /// are discarded so the next request starts cleanly. A malformed size or end of stream returns
    /// whatever was collected.
    /// </summary>
    static byte[] ReadChunked(Stream stream)
    {
        var ms = new MemoryStream();
        while (true)
        {
            string line = ReadLine(stream);
            if (line == null) break;
            int semi = line.IndexOf(';');
            if (semi >= 0) line = line.Substring(0, semi);
            long size;
            if (!long.TryParse(line.Trim(), System.Globalization.NumberStyles.HexNumber, null, out size)) break;
            if (size == 0)
            {
                while (!string.IsNullOrEmpty(ReadLine(stream))) { }
                break;
            }
            byte[] chunk = ReadExactly(stream, size);
            ms.Write(chunk, 0, chunk.Length);
            ReadLine(stream);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Serves one connection as a loop of requests: parse the request line and headers, read the
    /// body, try the remote server, fall back to Route, then record, log and reply. The loop
    /// continues on the same connection until closeConnection is set, the peer closes, or a read or
    /// write fails.
    /// </summary>
    static void HandleClient(TcpClient client)
    {
        using (client)
        {
            var raw = client.GetStream();
            // Thirty-second timeouts make an idle or stalled connection throw, which ends this
            // handler through the catch blocks.
            raw.ReadTimeout = 30000;
            raw.WriteTimeout = 30000;
            // The buffer avoids a socket read per byte in ReadLine; all later reads and writes
            // must go through stream, not raw, or buffered bytes would be skipped.
            var stream = new BufferedStream(raw, 65536);

            while (keepRunning)
            {
                string request;
                try { request = ReadLine(stream); }
                catch { return; }
                if (request == null) return;
                // Blank lines between requests are skipped.
                if (request.Length == 0) continue;

                // Missing request parts fall back to GET and /; the method is upper-cased so later
                // comparisons with POST, GET and the others match.
                var parts = request.Split(' ');
                string method = parts.Length > 0 ? parts[0].ToUpperInvariant() : "GET";
                string url = parts.Length > 1 ? parts[1] : "/";
                long contentLength = 0;
                bool chunked = false;
                bool expectContinue = false;
                // When true, the reply says Connection: close and the socket is shut after it. It
                // starts true for HTTP/1.0 requests and is also set by a Connection header
                // containing close; otherwise the connection stays open for the next request.
                bool closeConnection = parts.Length > 2 && parts[2] == "HTTP/1.0";
                string methodOverride = null;
                string reqContentType = null;
                var parseHeaders = new List<KeyValuePair<string, string>>();

                string header;
                // Headers end at the first blank line; names are compared lower-cased, and lines
                // without a colon are ignored.
                while (!string.IsNullOrEmpty(header = ReadLine(stream)))
                {
                    int colon = header.IndexOf(':');
                    if (colon <= 0) continue;
                    string key = header.Substring(0, colon).Trim().ToLowerInvariant();
                    string value = header.Substring(colon + 1).Trim();
                    // Only x-parse- headers are collected for forwarding, keeping their original
                    // spelling; the application id and any header ending in -key are left out.
                    // Nothing else the game sends is passed on.
                    if (key == "content-length") long.TryParse(value, out contentLength);
                    else if (key == "transfer-encoding" && value.ToLowerInvariant().Contains("chunked")) chunked = true;
                    else if (key == "expect" && value.ToLowerInvariant().Contains("100-continue")) expectContinue = true;
                    else if (key == "connection" && value.ToLowerInvariant().Contains("close")) closeConnection = true;
                    else if (key == "x-http-method-override") methodOverride = value.ToUpperInvariant();
                    else if (key == "content-type") reqContentType = value;
                    else if (key.StartsWith("x-parse-") && key != "x-parse-application-id" && !key.EndsWith("-key"))
                        parseHeaders.Add(new KeyValuePair<string, string>(header.Substring(0, colon).Trim(), value));
                }

                // A client that sent Expect: 100-continue waits for this interim reply before
                // sending its body, so the reply must go out before the body is read.
                if (expectContinue)
                {
                    byte[] cont = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                    stream.Write(cont, 0, cont.Length);
                    stream.Flush();
                }

                byte[] body;
                // Chunked encoding takes precedence over Content-Length; with neither, the body is
                // empty.
                if (chunked) body = ReadChunked(stream);
                else if (contentLength > 0) body = ReadExactly(stream, contentLength);
                else body = new byte[0];

                // The override is applied after the body is read, so forwarding, routing and
                // recording all see the overridden method.
                if (methodOverride != null) method = methodOverride;

                Music.BeforeRequest(method, url);

                // A null response after the remote attempt means forwarding was skipped or every
                // server failed at the network level. An HTTP error status from a server is still
                // a response and reaches the game unchanged.
                byte[] response = null;
                string source = "remote";
                int status;
                string respContentType;

                if (UseRemote())
                {
                    response = Forward(method, url, reqContentType, parseHeaders, body, out status, out respContentType);
                }
                else
                {
                    status = 0;
                    respContentType = null;
                }

                if (response == null)
                {
                    source = "local";
                    // Local answers always carry JSON; Route sets the status, for example 201 for
                    // a POST.
                    var jsonOut = Route(method, url, body, out status);
                    response = Encoding.UTF8.GetBytes(jsonOut);
                    respContentType = "application/json; charset=utf-8";
                }
                // Recording and the Music hook see the final method, the request body and
                // whichever response is returned, remote or local; a Music failure is only logged.
                RecordTraffic(method, url, body, status, response);
                try { Music.OnRequest(method, url, body, response); }
                catch (Exception me) { Log("Music: " + me.Message); }

                // Only JSON responses are logged as text; others appear as a byte count and
                // content type, and each log line is cut to 300 characters.
                string logResp = (respContentType != null && respContentType.Contains("json"))
                    ? Encoding.UTF8.GetString(response)
                    : "<" + response.Length + " bytes " + respContentType + ">";
                Log(method + " " + url + " (" + body.Length + " bytes) -> " + source + " " + status + " " +
                    (logResp.Length > 300 ? logResp.Substring(0, 300) + "..." : logResp));
                // Request bodies up to 4 KiB are logged, except file transfers.
                if (body.Length > 0 && body.Length <= 4096 && !url.Contains("/files/"))
                {
                    Log("    body: " + Encoding.UTF8.GetString(body));
                }

                // Content-Length always matches the byte array written after it, and a null
                // content type is sent as application/octet-stream.
                string headers = "HTTP/1.1 " + status + " " + StatusText(status) + "\r\n" +
                    "Content-Type: " + (respContentType ?? "application/octet-stream") + "\r\n" +
                    "Content-Length: " + response.Length + "\r\n" +
                    "Connection: " + (closeConnection ? "close" : "keep-alive") + "\r\n\r\n";
                byte[] headerBytes = Encoding.ASCII.GetBytes(headers);
                try
                {
                    stream.Write(headerBytes, 0, headerBytes.Length);
                    stream.Write(response, 0, response.Length);
                    stream.Flush();
                }
                catch { return; }

                // Shutting down the send side before disposal lets the client read the full reply
                // and then see end of stream.
                if (closeConnection)
                {
                    try { client.Client.Shutdown(SocketShutdown.Send); } catch { }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Reason phrase for the status line. Any unlisted status below 500 gets OK, and 500 or above
    /// gets Server Error.
    /// </summary>
    static string StatusText(int status)
    {
        switch (status)
        {
            case 200: return "OK";
            case 201: return "Created";
            case 400: return "Bad Request";
            case 403: return "Forbidden";
            case 404: return "Not Found";
            case 429: return "Too Many Requests";
            default: return status >= 500 ? "Server Error" : "OK";
        }
    }

    // --------------------------------------------------------- remote forward
    static bool UseRemote()
    {
        // Forwarding needs a configured server and an expired offline window; with a null
        // remoteUrl every request is answered locally.
        return remoteUrl != null && DateTime.UtcNow >= remoteDownUntil;
    }

    // Forwards to the probed server, falling back to the next one in the list
    // when the server is gone. respType receives the response Content-Type.
    static byte[] Forward(string method, string url, string contentType,
                          List<KeyValuePair<string, string>> parseHeaders, byte[] body,
                          out int status, out string respType)
    {
        // Makes at most one attempt per listed server, starting from the current one. For example,
        // with servers A and B and remoteUrl A, A fails, so B is chosen and becomes remoteUrl. If
        // B also fails, attempt 1 plus 1 is not below 2, so forwarding pauses for 60 seconds and
        // null is returned, leaving remoteUrl at B for later.
        int attempt = 0;
        while (true)
        {
            // Read once into a local, so a concurrent failover on another thread cannot change the
            // server between the attempt and NextServer.
            string server = remoteUrl;
            string failure;
            var resp = ForwardTo(server, method, url, contentType, parseHeaders, body,
                                 out status, out respType, out failure);
            if (failure == null) return resp;

            string next = (attempt + 1 < servers.Length) ? NextServer(server) : null;
            if (next == null)
            {
                // Sets the offline window checked by UseRemote; for the next 60 seconds Route
                // answers requests without any network wait.
                remoteDownUntil = DateTime.UtcNow.AddSeconds(60);
                Log("Community server unreachable (" + failure + "), offline mode for 60s");
                return null;
            }
            Log("Server " + server + " failed (" + failure + "), switching to " + next);
            // The switch is global: other connections forward to the new server from now on.
            remoteUrl = next;
            attempt++;
        }
    }

    /// <summary>
    /// Returns the server after current, wrapping to the first. If current is not in the list,
    /// IndexOf gives -1 and the first server is returned; with fewer than two servers there is no
    /// alternative, so null comes back.
    /// </summary>
    static string NextServer(string current)
    {
        int i = Array.IndexOf(servers, current);
        return servers.Length > 1 ? servers[(i + 1) % servers.Length] : null;
    }

    // error is null if the request reached the server (even with an error
    // status), otherwise it explains the network problem
    static byte[] ForwardTo(string server, string method, string url, string contentType,
                            List<KeyValuePair<string, string>> parseHeaders, byte[] body,
                            out int status, out string respType, out string error)
    {
        // Status and body are returned even for HTTP error statuses, which WebException carries in
        // its Response. Connection problems, timeouts and statuses 502 to 504 end in the catch and
        // set error, so Forward treats them as a failure and moves to another server.
        status = 0;
        respType = null;
        error = null;
        try
        {
            var req = (HttpWebRequest)WebRequest.Create(server + url);
            req.Method = method;
            // file transfers need more patience
            req.Timeout = url.StartsWith("/files/") ? 60000 : 15000;
            req.ReadWriteTimeout = req.Timeout;
            req.KeepAlive = true;
            // Compressed replies are decoded here, so the bytes handed back to the game are
            // uncompressed.
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            req.UserAgent = "RiffRacerLauncher/" + LauncherVersion;
            req.Headers["X-Parse-Application-Id"] = AppId;
            // Headers the framework refuses to set through the Headers collection throw and are
            // skipped, so one unusable header does not fail the request.
            foreach (var h in parseHeaders)
            {
                try { req.Headers[h.Key] = h.Value; }
                catch { }
            }
            if (contentType != null) req.ContentType = contentType;
            // POST and PUT always send a Content-Length, even 0; other methods send a body only
            // when there is one.
            if (body.Length > 0 || method == "POST" || method == "PUT")
            {
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException e)
            {
                resp = e.Response as HttpWebResponse;
                if (resp == null) throw;
            }
            using (resp)
            {
                status = (int)resp.StatusCode;
                respType = resp.ContentType;
                using (var s = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    var data = ms.ToArray();
                    // The body is read in full first, then statuses 502 to 504 become a failure
                    // for Forward.
                    if (status >= 502 && status <= 504)
                        throw new WebException("server returned " + status);

                    // The community server hands out absolute file URLs pointing
                    // at itself; rewrite them so traffic stays on this port.
                    if (respType != null && respType.Contains("json"))
                    {
                        // File prefixes of every listed server are replaced, not only the current
                        // one's. For example, a listed server plus /files/x.bin becomes the local
                        // base address plus /files/x.bin, so the game fetches the file through
                        // this listener. HandleClient computes Content-Length from the rewritten
                        // bytes.
                        var text = Encoding.UTF8.GetString(data);
                        bool changed = false;
                        foreach (var listed in servers)
                            if (text.Contains(listed + "/files/"))
                            {
                                text = text.Replace(listed + "/files/", LocalUrl + "/files/");
                                changed = true;
                            }
                        if (changed) data = Encoding.UTF8.GetBytes(text);
                    }
                    return data;
                }
            }
        }
        catch (Exception e)
        {
            error = e.Message;
            return null;
        }
    }

    /// <summary>
    /// Reads key = value lines, skipping lines that start with # or have no key before the equals
    /// sign. The server and record keys are handled here, and all other keys go to Music.Configure.
    /// A missing or unreadable file leaves server at auto and recording off.
    /// </summary>
    static void LoadConfig(string baseDir)
    {
        string serverSetting = "auto";
        string cfgPath = Path.Combine(baseDir, "riffracer.cfg");
        try
        {
            if (File.Exists(cfgPath))
            {
                foreach (string raw in File.ReadAllLines(cfgPath))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("#") || eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = line.Substring(eq + 1).Trim();
                    if (key == "server") serverSetting = val;
                    else if (key == "record") recordEnabled = val.Equals("on", StringComparison.OrdinalIgnoreCase) || val == "1";
                    else Music.Configure(key, val);
                }
            }
        }
        catch (Exception e) { Log("Config error: " + e.Message); }

        var list = new List<string>();
        // The server value is split on commas, semicolons or spaces, and trailing slashes are
        // removed. auto, or the first default itself, expands to both defaults; offline discards
        // everything and stops, so nothing after it counts. For example, the second default
        // followed by auto gives that server, the first default, then the second default again,
        // which the next step reduces to two entries.
        foreach (string raw in serverSetting.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string s = raw.Trim().TrimEnd('/');
            if (s.Equals("auto", StringComparison.OrdinalIgnoreCase) || s == DefaultServers[0])
                list.AddRange(DefaultServers);
            else if (s.Equals("offline", StringComparison.OrdinalIgnoreCase))
            { list.Clear(); break; }
            else list.Add(s);
        }
        // Duplicates are removed keeping first occurrences, so the order the user gave decides
        // which server is tried first.
        var unique = new List<string>();
        foreach (var s in list) if (!unique.Contains(s)) unique.Add(s);
        servers = unique.ToArray();
        // The first entry is the default until ProbeRemote picks a server that answers.
        remoteUrl = servers.Length > 0 ? servers[0] : null;
        Log("Servers: " + (servers.Length > 0 ? string.Join(", ", servers) : "offline"));
    }

    // Pick the first community server that answers /health. All of them are
    // queried at once so startup costs one timeout at worst. During that wait
    // the game cannot start, so the bound stays short.
    static void ProbeRemote()
    {
        // Each server's health request runs on the thread pool. done is set by the first success,
        // or by the last failure as pending counts down under the lock, and winner keeps the first
        // server to succeed. The 3.5 s wait covers the 3 s request timeout plus slack.
        if (servers.Length == 0) return;
        string winner = null;
        int pending = servers.Length;
        object gate = new object();
        var done = new ManualResetEvent(false);
        foreach (var server in servers)
        {
            ThreadPool.QueueUserWorkItem(delegate(object _)
            {
                bool ok = false;
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create(server + "/health");
                    req.Timeout = 3000;
                    req.ReadWriteTimeout = 3000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                        ok = resp.StatusCode == HttpStatusCode.OK;
                }
                catch { }
                lock (gate)
                {
                    if (ok && winner == null) winner = server;
                    if (ok || --pending == 0) done.Set();
                }
            });
        }
        // A success arriving after the wait can still set winner inside the lock, but remoteUrl is
        // taken from winner only here.
        done.WaitOne(3500);
        lock (gate)
        {
            if (winner != null)
            {
                remoteUrl = winner;
                Log("Using server " + winner);
                return;
            }
        }
        // No server answered, so forwarding pauses for 60 seconds; remoteUrl keeps the first
        // listed server, which is tried again after that.
        remoteDownUntil = DateTime.UtcNow.AddSeconds(60);
        Log("Community server unreachable, starting in offline mode");
    }

    /// <summary>
    /// A new-object reply with a fresh 10-letter id and fixed timestamps, used for local creates
    /// and for each batch entry.
    /// </summary>
    static string NewObjectJson()
    {
        return "{\"objectId\":\"" + GenerateRandomString(10) + "\"," +
               "\"createdAt\":\"2000-01-01T00:00:00.000Z\",\"updatedAt\":\"2000-01-01T00:00:00.000Z\"}";
    }

    /// <summary>
    /// The checks run in order and the first match wins, so the specific /classes/ names must
    /// precede the generic /classes/ case, and /files/ must precede both. The query string is
    /// removed first; for example GET /classes/Foo?where=x returns an empty result list with count
    /// 0. Status is 200 unless a POST creates something, which gives 201.
    /// </summary>
    static string Route(string method, string url, byte[] body, out int status)
    {
        status = 200;
        string path = url;
        int q = path.IndexOf('?');
        if (q >= 0) path = path.Substring(0, q);

        if (path.Contains("/events/"))
        {
            return "{}";
        }
        if (path.Contains("/files/"))
        {
            if (method == "POST") status = 201;
            // Uploads get a placeholder file URL; no file data is stored locally.
            return "{\"url\":\"http://127.0.0.1/file.bin\",\"name\":\"file.bin\"}";
        }
        if (path.EndsWith("/batch"))
        {
            return BatchResponse(body);
        }
        if (path.Contains("/functions/"))
        {
            return "{\"result\":{}}";
        }
        // Login, signup and session calls all get the same local user with a fixed session token.
        if (path.Contains("/users") || path.Contains("/login") || path.Contains("/sessions"))
        {
            if (method == "POST") status = 201;
            return "{\"objectId\":\"LocalUser\",\"username\":\"Local\",\"sessionToken\":\"r:localsession\"," +
                   "\"createdAt\":\"2000-01-01T00:00:00.000Z\",\"updatedAt\":\"2000-01-01T00:00:00.000Z\"}";
        }
        // Fixed configuration, news, profile and version records let the game's startup lookups
        // find data while offline.
        if (path.Contains("/classes/Configuration") && method == "GET")
        {
            return "{\"results\":[{\"objectId\":\"ITz5K79wcQ\",\"updatedAt\":\"2015-10-06T15:37:10.761Z\",\"RegionGroup\":\"Default\",\"createdAt\":\"2015-08-27T16:48:23.993Z\",\"OnTrackCoinValue\":10,\"TrackConversionCost\":0,\"ShareScoreCoinReward\":200,\"WatchAdCoinReward\":200,\"TrackCreatorCoinReward\":100}]}";
        }
        if (path.Contains("/classes/News") && method == "GET")
        {
            return "{\"results\":[{\"objectId\":\"RiffApiLocalNews\",\"updatedAt\":\"2000-01-01T00:00:00.000Z\",\"de\":\"RiffApi Local\",\"createdAt\":\"2000-01-01T00:00:00.000Z\",\"ru\":\"RiffApi Local\",\"en\":\"RiffApi Local\",\"esTitle\":\"RiffApi Local\",\"it\":\"RiffApi Local\",\"fr\":\"RiffApi Local\",\"frTitle\":\"RiffApi Local\",\"itTitle\":\"RiffApi Local\",\"es\":\"RiffApi Local\",\"enTitle\":\"RiffApi Local\",\"Status\":\"Active\",\"ruTitle\":\"RiffApi Local\",\"deTitle\":\"RiffApi Local\",\"Pinned\":true,\"ID\":16}]}";
        }
        if (path.Contains("/classes/Profile_Steam") && method == "GET")
        {
            return "{\"results\":[{\"objectId\":\"LocalProfile\",\"SystemID\":\"1\",\"FavouriteCar\":1,\"FavouriteSong\":\"null\",\"FavouriteGenre\":\"pop\",\"DriverLevel\":0,\"Platform\":\"PC\",\"Username\":\"Local\",\"createdAt\":\"2000-01-01T00:00:00.000Z\",\"updatedAt\":\"2000-01-01T00:00:00.000Z\"}]}";
        }
        if (path.Contains("/classes/Version") && method == "GET")
        {
            return "{\"results\":[{\"objectId\":\"BoJMZ1TQJZ\",\"updatedAt\":\"2015-02-10T21:05:53.214Z\",\"Ver\":100,\"createdAt\":\"2015-02-10T20:50:24.164Z\"}]}";
        }
        if (path.Contains("/classes/_Installation") || path.Contains("/installations"))
        {
            if (method == "POST") status = 201;
            return "{\"objectId\":\"LocalInstall\",\"opens\":1,\"createdAt\":\"2000-01-01T00:00:00.000Z\",\"updatedAt\":\"2000-01-01T00:00:00.000Z\"}";
        }
        // Any other class: reads return no rows, deletes return an empty object, and creates or
        // updates get a new-object reply.
        if (path.Contains("/classes/"))
        {
            if (method == "GET") return "{\"results\":[],\"count\":0}";
            if (method == "DELETE") return "{}";
            if (method == "POST") status = 201;
            return NewObjectJson();
        }
        if (method == "POST") status = 201;
        return "{}";
    }

    /// <summary>
    /// Returns one success entry, each with a new object id, per element of the requests array in
    /// the batch body, so every sub-request appears to succeed. For example, three requests give a
    /// three-element array; an unparseable body gives [].
    /// </summary>
    static string BatchResponse(byte[] body)
    {
        int count = 0;
        try
        {
            string text = Encoding.UTF8.GetString(body);
            // MaxJsonLength is raised because the serializer's default limit would reject large
            // batch bodies.
            var js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var obj = js.DeserializeObject(text) as Dictionary<string, object>;
            if (obj != null && obj.ContainsKey("requests"))
            {
                var reqs = obj["requests"] as ICollection;
                if (reqs != null) count = reqs.Count;
            }
        }
        catch (Exception ex) { Log("Batch parse error: " + ex.Message); }

        var sb = new StringBuilder("[");
        for (int i = 0; i < count; i++)
        {
            if (i > 0) sb.Append(',');
            sb.Append("{\"success\":").Append(NewObjectJson()).Append('}');
        }
        sb.Append(']');
        return sb.ToString();
    }

    // ----------------------------------------------------------- DLL patcher
    static void EnsureDllPatched(string dir)
    {
        // Points the game's network DLL at this launcher by overwriting its server address string
        // in place. Only the first matching form is replaced, and the file is rewritten only when
        // one was found, so an already patched DLL is left alone.
        try
        {
            string dllPath = Path.Combine(dir, "ParseOctane.dll");
            if (!File.Exists(dllPath)) return;
            byte[] data = File.ReadAllBytes(dllPath);
            string oldBack4App = "http://riffapi.server.example";
            string oldBack4AppHttps = "https://parseapi.back4app.com";
            // The replacement has the same 29 characters as each search string, so overwriting in
            // place keeps the file size and every offset in it. Its port matches Port.
            string newServer = "http://127.000000000.0.1:5144";
            bool changed = false;

            // ASCII decoding gives one char per byte, so Contains can be checked on the string
            // while ReplaceBytes works on the raw bytes.
            var dataStr = Encoding.ASCII.GetString(data);

            if (dataStr.Contains(oldBack4App))
            {
                ReplaceBytes(data, Encoding.ASCII.GetBytes(oldBack4App), Encoding.ASCII.GetBytes(newServer));
                changed = true;
            }
            else if (dataStr.Contains(oldBack4AppHttps))
            {
                ReplaceBytes(data, Encoding.ASCII.GetBytes(oldBack4AppHttps), Encoding.ASCII.GetBytes(newServer));
                changed = true;
            }

            if (changed)
            {
                File.WriteAllBytes(dllPath, data);
                Log("Patched ParseOctane.dll to " + newServer);
            }
        }
        catch (Exception ex)
        {
            Log("DLL patch error: " + ex.Message);
        }
    }

    /// <summary>
    /// Overwrites the first occurrence of search with repl, byte by byte, then stops; later
    /// occurrences stay unchanged. repl must fit in the bytes left after the match, and a shorter
    /// repl leaves the tail of the old bytes in place.
    /// </summary>
    static void ReplaceBytes(byte[] src, byte[] search, byte[] repl)
    {
        for (int i = 0; i <= src.Length - search.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < search.Length; j++)
            {
                if (src[i + j] != search[j]) { match = false; break; }
            }
            if (match)
            {
                for (int j = 0; j < repl.Length; j++)
                {
                    src[i + j] = repl[j];
                }
                return;
            }
        }
    }

    // ------------------------------------------------------------- main

    [STAThread]
    static void Main(string[] args)
    {
        // The log is emptied at each start. If the game folder cannot be written, the per-user
        // local application data folder is used; if that fails too, logging is off.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        logPath = Path.Combine(baseDir, "riffapi.log");
        try { File.WriteAllText(logPath, "", Encoding.UTF8); }
        catch
        {
            try
            {
                string ldir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RiffApiLocal");
                Directory.CreateDirectory(ldir);
                logPath = Path.Combine(ldir, "riffapi.log");
                File.WriteAllText(logPath, "", Encoding.UTF8);
            }
            catch { logPath = null; }
        }

        // --server-only runs just the listener and never returns, without starting the game.
        bool serverOnly = args.Length > 0 && args[0] == "--server-only";

        // Order matters: the DLL is patched before the game loads it, and LoadConfig must precede
        // StartRecorder and ProbeRemote, which read recordEnabled and servers. The probe also
        // finishes before the game can send anything.
        EnsureDllPatched(baseDir);
        LoadConfig(baseDir);
        StartRecorder(baseDir);

        ProbeRemote();

        // Music gets a delegate rather than a value, so it always sees the current server, or null
        // while offline or unconfigured.
        Music.Start(delegate() { return UseRemote() ? remoteUrl : null; }, baseDir, Log);

        // No Expect: 100-continue on outgoing requests
        ServicePointManager.Expect100Continue = false;
        // Allows up to 16 parallel outgoing connections per server, since many handler threads may
        // forward at once. TLS 1.2 is added for https servers, and the try keeps startup going if
        // enabling it throws.
        ServicePointManager.DefaultConnectionLimit = 16;
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }

        bool ownedServer = false;
        // If another launcher already serves the port, this one uses it and never stops it. The
        // short sleep gives the accept thread time to start before the game connects.
        if (!IsPortInUse(Port))
        {
            ownedServer = StartServer();
            Thread.Sleep(200);
        }
        else
        {
            Log("Port " + Port + " already in use, using the existing server");
        }

        if (serverOnly)
        {
            Thread.Sleep(Timeout.Infinite);
            return;
        }

        // The game executable is looked for under two names; the launcher's own arguments are
        // passed through, joined with spaces.
        string exePath = Path.Combine(baseDir, "Game_Original.exe");
        if (!File.Exists(exePath))
        {
            exePath = Path.Combine(baseDir, "Game_Real.exe");
        }
        if (File.Exists(exePath))
        {
            var psi = new ProcessStartInfo();
            psi.FileName = exePath;
            psi.Arguments = string.Join(" ", args);
            psi.WorkingDirectory = baseDir;
            psi.UseShellExecute = false;
            try
            {
                var proc = Process.Start(psi);
                Log("Started " + exePath);
                if (proc != null)
                {
                    // Blocks until the game exits; the listener and recorder keep working on their
                    // background threads meanwhile.
                    proc.WaitForExit();
                }
                Log("Game exited");
                Music.Cleanup();
            }
            catch (Exception ex)
            {
                Log("Failed to start game: " + ex.Message);
            }
        }
        else
        {
            Log("Game_Original.exe not found in " + baseDir);
        }

        // Only a listener this process started is stopped; clearing keepRunning first makes the
        // accept loop exit on the exception that Stop causes.
        if (ownedServer && serverListener != null)
        {
            keepRunning = false;
            try { serverListener.Stop(); } catch { }
        }
    }
}
