/*
 * Syncs a racing game's music with a community server, driven by the game's own server traffic.
 * The host calls Start once, then OnRequest after each server exchange and BeforeRequest before
 * each outgoing request. Those hooks learn the player id, queue uploads of locally cached tracks
 * and start downloads of opponents' songs, all on background threads. A lock over a shared set and
 * dictionary keeps each song id to one upload check and one download per run. Nothing talks to the
 * network until Start supplies a server function that returns non-null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Music
{
    /// <summary>
    /// Returns null until Start replaces it, so every hook returns early before Start; it is
    /// re-read on each use, so a server change is picked up without restarting.
    /// </summary>
    private static Func<string> serverFn = () => null;
    private static string server { get { return serverFn(); } }

    public static void Configure(string key, string val)
    {
        // Only "on" (any case) or "1" counts as true; unknown keys are ignored.
        bool on = val.Equals("on", StringComparison.OrdinalIgnoreCase) || val == "1";
        if (key == "share_music") share = on;
        else if (key == "remote_music") remote = on;
    }

    private static bool share = true;
    private static bool remote = true;
    private static Action<string> log = delegate { };
    private static string remoteDir, userId;
    private static readonly object sync = new object();
    private static readonly HashSet<string> checkedUploads = new HashSet<string>();
    private static readonly Dictionary<string, ManualResetEvent> downloads =
        new Dictionary<string, ManualResetEvent>();
    private static readonly Regex IdRe = new Regex("^[A-Za-z0-9]{10}$");

    public static void Start(Func<string> currentServer, string baseDir, Action<string> logger)
    {
        serverFn = currentServer;
        log = logger;
        remoteDir = Path.Combine(baseDir, "remote");
        // Deletes songs downloaded in an earlier run; it must come after remoteDir is set, since
        // Cleanup does nothing while that is null.
        Cleanup();
        new Thread(delegate()
        {
            bool prev = false;
            while (true)
            {
                bool down = (GetAsyncKeyState(0x77) & 0x8001) != 0; // F8
                // Fires only on the transition from up to down, so holding F8 opens one page, not
                // one every 30 ms.
                if (down && !prev) OpenTop();
                prev = down;
                Thread.Sleep(30);
            }
        }) { IsBackground = true }.Start();
        if (share) Background(UploadAll);
    }

    public static void Cleanup()
    {
        try
        {
            if (remoteDir != null && Directory.Exists(remoteDir))
                Directory.Delete(remoteDir, true);
        }
        catch (Exception e) { log("Music: cleanup failed: " + e.Message); }
    }

    /// <summary>
    /// Runs work off the caller's thread and logs any exception, so a failed upload or download
    /// never escapes the thread.
    /// </summary>
    private static void Background(ThreadStart fn)
    {
        new Thread(delegate()
        {
            try { fn(); }
            catch (Exception e) { log("Music: " + e.Message); }
        }) { IsBackground = true }.Start();
    }

    private static void OpenTop()
    {
        if (server == null) { log("Music: offline, no TOP-100 page"); return; }
        string url = server + "/top" + (userId != null ? "?user=" + userId : "");
        log("Music: opening " + url);
        try { Process.Start(url); }
        catch (Exception e) { log("Music: can't open browser: " + e.Message); }
    }

    // ---- learning who's us, so the TOP-100 knows which records came out of us

    private static string Field(string text, string name)
    {
        // Takes the first "name":"value" pair; the value stops at the next quote, so
        // {"SongID":"abc1234567"} gives abc1234567.
        Match m = Regex.Match(text, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
        return m.Success ? m.Groups[1].Value : null;
    }

    public static void OnRequest(string method, string url, byte[] body, byte[] response)
    {
        if (server == null) return;
        string path = url.Split('?')[0];
        string query = "";
        // If unescaping fails, query stays empty and the lookups below find nothing.
        try { query = Uri.UnescapeDataString(url.Contains("?") ? url.Substring(url.IndexOf('?') + 1) : ""); }
        catch { }

        // GET /classes/Notification?RecipientID=<us>
        if (path == "/classes/Notification" && method == "GET")
        {
            string who = Field(query, "RecipientID");
            // Only an all-digit id is kept, and it later goes into the top-page URL.
            if (who != null && Regex.IsMatch(who, "^[0-9]+$")) userId = who;
        }

        if (share && method == "POST" && (path == "/classes/Score" || path == "/classes/Track"))
        {
            // A score names its song in the request body, while a new track's id comes from the
            // server's response in objectId.
            string id = path == "/classes/Score"
                ? Field(Encoding.UTF8.GetString(body), "SongID")
                : Field(Encoding.UTF8.GetString(response ?? new byte[0]), "objectId");
            if (id != null) Background(delegate() { Thread.Sleep(3000); UploadIfMissing(id); });
        }

        if (remote && method == "GET" && path == "/classes/Score")
        {
            string sid = Field(query, "SongID");
            // Starts fetching a song as soon as its scores are listed, ahead of the race.
            if (sid != null) StartDownload(sid);
        }
    }

    // ---- before the ghost request goes out, have its song on disk

    public static void BeforeRequest(string method, string url)
    {
        // Unlike OnRequest, this unescapes the whole URL and blocks the caller.
        if (server == null || !remote || method != "GET" || !url.StartsWith("/classes/ghost_v18")) return;
        string query = "";
        try { query = Uri.UnescapeDataString(url); } catch { }
        string sid = Field(query, "song");
        if (sid == null) return;
        ManualResetEvent ev = StartDownload(sid);
        // A null event means the id is invalid or the song is already local, so there is nothing
        // to wait for; otherwise the request waits up to 90 seconds.
        if (ev != null && !ev.WaitOne(90000))
            log("Music: " + sid + " still downloading, race starts without it");
    }

    // ---- our own audio dir, from the game's cache index ----

    private static Dictionary<string, string> LocalSongs()
    {
        Dictionary<string, string> songs = new Dictionary<string, string>();
        // The cache index is re-read on every call, so newly cached songs appear without a
        // restart.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Octane\\DAT\\cache.bin");
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch { return songs; }
        // Blobs are NUL-terminated; a blob followed by its song id maps that song to its file.
        List<string> blobs = new List<string>();
        int start = 0;
        // Splits on every NUL: "a\0\0b\0" gives "a", "", "b"; bytes after the last NUL are
        // dropped.
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] != 0) continue;
            blobs.Add(i > start ? Encoding.UTF8.GetString(data, start, i - start) : "");
            start = i + 1;
        }
        // Stops one short because each candidate path needs the following blob as its id.
        for (int i = 0; i + 1 < blobs.Count; i++)
        {
            string blob = blobs[i];
            int cdn = blob.IndexOf("hst:");
            int bundled = blob.IndexOf("audio\\music\\bundled\\");
            if (cdn < 0 && bundled < 0) continue;
            string id = blobs[i + 1];
            if (!IdRe.IsMatch(id)) continue;
            // The text after the "hst:" marker is taken as the local path, with slashes turned
            // into the platform separator.
            string local = cdn >= 0
                ? blob.Substring(cdn + 4).Replace('/', Path.DirectorySeparatorChar) : null;
            // Bundled songs are marked with an empty path and never shared.
            if (bundled >= 0) songs[id] = "";
            else if (File.Exists(local)) songs[id] = local;
        }
        return songs;
    }

    // ---- mirror: make sure the server has the file this song needs ----

    private static bool ServerHas(string id)
    {
        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/audio/" + id);
        req.Method = "HEAD";
        req.Timeout = 15000;
        try
        {
            using (req.GetResponse()) return true;
        }
        catch (WebException e)
        {
            // 404 means the upload is still needed, 410 is treated as nothing to upload, and any
            // other failure is rethrown to the caller.
            HttpWebResponse r = e.Response as HttpWebResponse;
            if (r != null && r.StatusCode == HttpStatusCode.NotFound) return false;
            if (r != null && r.StatusCode == HttpStatusCode.Gone) return true;
            throw;
        }
    }

    private static void UploadIfMissing(string id)
    {
        string file;
        // Bundled songs (empty path) and songs not in the cache are never uploaded.
        if (!LocalSongs().TryGetValue(id, out file) || file == "") return;
        lock (sync)
        {
            if (checkedUploads.Contains(id)) return;
            // The id is marked before the network check, so each song is tried at most once per
            // run even if the check or upload fails.
            checkedUploads.Add(id);
        }
        if (ServerHas(id)) return;

        // "Track.OGG" yields "ogg", sent in the X-Audio-Ext header.
        string ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
        FileInfo fi = new FileInfo(file);
        // The limit is 41,943,040 bytes.
        if (fi.Length > 40 * 1024 * 1024) { log("Music: " + file + " is too big to share"); return; }

        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/audio/" + id);
        req.Method = "POST";
        req.Timeout = 300000;
        req.ReadWriteTimeout = 300000;
        req.ContentType = "application/octet-stream";
        req.Headers["X-Audio-Ext"] = ext;
        req.ContentLength = fi.Length;
        // The body must be fully written and the stream closed before GetResponse is called.
        using (Stream rs = req.GetRequestStream())
        using (FileStream fs = File.OpenRead(file))
            fs.CopyTo(rs);
        try
        {
            using (req.GetResponse())
                log("Music: shared " + id + " (" + Path.GetFileName(file) + ")");
        }
        catch (WebException e)
        {
            string msg = e.Message;
            HttpWebResponse resp = e.Response as HttpWebResponse;
            // The server's error body replaces the generic message in the log.
            if (resp != null) using (StreamReader r = new StreamReader(resp.GetResponseStream())) msg = r.ReadToEnd();
            log("Music: server refused " + id + ": " + msg);
        }
    }

    private static void UploadAll()
    {
        Thread.Sleep(20000); // let the game fill its cache first
        if (server == null) return;
        foreach (KeyValuePair<string, string> song in LocalSongs())
        {
            if (song.Value == "") continue;
            try { UploadIfMissing(song.Key); }
            catch (Exception e) { log("Music: upload " + song.Key + " failed: " + e.Message); break; }
        }
    }

    // ---- download a ghost's song and hand the game a file it will accept ----

    private static ManualResetEvent StartDownload(string id)
    {
        if (!IdRe.IsMatch(id)) return null; // a hostile or truncated id, and the local path follows it
        string target = Path.Combine(remoteDir, id + ".mp3");
        lock (sync)
        {
            ManualResetEvent existing;
            // Every caller for the same id gets the same event, finished or not; entries are never
            // removed, so a failed download is not retried this run.
            if (downloads.TryGetValue(id, out existing)) return existing;
            if (LocalSongs().ContainsKey(id)) return null; // we have the real file
            ManualResetEvent evt = new ManualResetEvent(false);
            downloads[id] = evt;
            Background(delegate()
            {
                try
                {
                    // An existing file from this run counts as done; the finally block still sets
                    // the event.
                    if (File.Exists(target)) return;
                    if (server == null) { log("Music: offline, no music for " + id); return; }
                    Directory.CreateDirectory(remoteDir);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(server + "/audio/" + id);
                    req.Timeout = 30000;
                    req.ReadWriteTimeout = 60000;
                    // Writing to a .part file and then renaming means the game never sees a
                    // half-written song.
                    string tmp = target + ".part";
                    try
                    {
                        using (WebResponse resp = req.GetResponse())
                        using (Stream input = resp.GetResponseStream())
                        using (FileStream fs = File.Create(tmp))
                            input.CopyTo(fs);
                        File.Move(tmp, target);
                        log("Music: downloaded " + id + " for the race");
                    }
                    catch (WebException e)
                    {
                        try { File.Delete(tmp); } catch { }
                        HttpWebResponse r = e.Response as HttpWebResponse;
                        log("Music: no music for " + id +
                            (r != null ? " (" + (int)r.StatusCode + ")" : ": " + e.Message));
                    }
                }
                finally { evt.Set(); }
            });
            return evt;
        }
    }

    /// <summary>
    /// Win32 call used by the hotkey thread to poll F8.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);
}
