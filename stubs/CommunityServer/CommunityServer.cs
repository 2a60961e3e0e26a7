/*
 * Stand-in for the community server the launcher forwards to; not the real service.
 * Usage: CommunityServer.exe <port>. Listens on http://127.0.0.1:<port>/ and keeps in memory what
 * it is sent while it runs: class objects (/classes/), files (/files/) and songs (/audio/), plus
 * GET /health and an HTML GET /top. Anything else gets 404 with a JSON error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

class CommunityServer
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static readonly Dictionary<string, Dictionary<string, Dictionary<string, object>>> classes =
        new Dictionary<string, Dictionary<string, Dictionary<string, object>>>();
    static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    static readonly Dictionary<string, KeyValuePair<string, byte[]>> songs =
        new Dictionary<string, KeyValuePair<string, byte[]>>();
    static readonly Random random = new Random();
    static string baseUrl;

    static void Main(string[] args)
    {
        baseUrl = "http://127.0.0.1:" + args[0];
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl + "/");
        listener.Start();
        Console.WriteLine("Community server stand-in on " + baseUrl);
        while (true)
        {
            var ctx = listener.GetContext();
            try { lock (classes) Handle(ctx); }
            catch (Exception e) { Reply(ctx.Response, 500, "application/json", Error(e.Message)); }
        }
    }

    static void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        string[] parts = req.Url.AbsolutePath.Trim('/').Split('/');
        byte[] body;
        using (var ms = new MemoryStream()) { req.InputStream.CopyTo(ms); body = ms.ToArray(); }
        string method = req.HttpMethod;
        Console.WriteLine(method + " " + req.RawUrl + " (" + body.Length + " bytes)");

        if (parts[0] == "health" && method == "GET")
            Reply(resp, 200, "application/json", "{\"status\":\"ok\"}");
        else if (parts[0] == "classes" && parts.Length >= 2)
            HandleClass(resp, method, parts[1], parts.Length > 2 ? parts[2] : null, body);
        else if (parts[0] == "files" && parts.Length == 2)
        {
            string name = parts[1];
            if (method == "POST")
            {
                files[name] = body;
                Reply(resp, 201, "application/json",
                      Json.Serialize(new Dictionary<string, object> { { "name", name }, { "url", baseUrl + "/files/" + name } }));
            }
            else if (method == "GET" && files.ContainsKey(name))
                Reply(resp, 200, "application/octet-stream", files[name]);
            else Reply(resp, 404, "application/json", Error("no file " + name));
        }
        else if (parts[0] == "audio" && parts.Length == 2)
            HandleAudio(req, resp, method, parts[1], body);
        else if (parts[0] == "top" && method == "GET")
        {
            var html = new StringBuilder("<html><body><h1>TOP-100 for " +
                                         WebUtility.HtmlEncode(req.QueryString["user"] ?? "everyone") + "</h1><ol>");
            foreach (var song in songs)
                html.Append("<li>" + WebUtility.HtmlEncode(song.Key + "." + song.Value.Key) + "</li>");
            Reply(resp, 200, "text/html", html.Append("</ol></body></html>").ToString());
        }
        else Reply(resp, 404, "application/json", Error("no route " + method + " " + req.Url.AbsolutePath));
    }

    static void HandleClass(HttpListenerResponse resp, string method, string cls, string id, byte[] body)
    {
        if (!classes.ContainsKey(cls)) classes[cls] = new Dictionary<string, Dictionary<string, object>>();
        var objects = classes[cls];
        string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
        if (method == "GET" && id == null)
        {
            Reply(resp, 200, "application/json",
                  Json.Serialize(new Dictionary<string, object> { { "results", objects.Values.ToArray() } }));
            return;
        }
        if (method == "POST" && id == null)
        {
            var obj = Parse(body);
            obj["objectId"] = id = NewId();
            obj["createdAt"] = obj["updatedAt"] = now;
            objects[id] = obj;
            Reply(resp, 201, "application/json",
                  Json.Serialize(new Dictionary<string, object> { { "objectId", id }, { "createdAt", now } }));
            return;
        }
        if (id == null || !objects.ContainsKey(id))
        {
            Reply(resp, 404, "application/json", Error("no " + cls + " " + id));
            return;
        }
        if (method == "GET") Reply(resp, 200, "application/json", Json.Serialize(objects[id]));
        else if (method == "PUT")
        {
            foreach (var field in Parse(body)) objects[id][field.Key] = field.Value;
            objects[id]["updatedAt"] = now;
            Reply(resp, 200, "application/json", Json.Serialize(new Dictionary<string, object> { { "updatedAt", now } }));
        }
        else if (method == "DELETE")
        {
            objects.Remove(id);
            Reply(resp, 200, "application/json", "{}");
        }
        else Reply(resp, 404, "application/json", Error("no route " + method));
    }

    static void HandleAudio(HttpListenerRequest req, HttpListenerResponse resp, string method, string id, byte[] body)
    {
        if (method == "POST")
        {
            string ext = req.Headers["X-Audio-Ext"];
            if (string.IsNullOrEmpty(ext)) Reply(resp, 400, "text/plain", "missing X-Audio-Ext header\n");
            else if (body.Length == 0) Reply(resp, 400, "text/plain", "empty song\n");
            else
            {
                songs[id] = new KeyValuePair<string, byte[]>(ext, body);
                Reply(resp, 201, "application/json", Json.Serialize(new Dictionary<string, object> { { "id", id }, { "ext", ext } }));
            }
        }
        else if (!songs.ContainsKey(id))
            Reply(resp, 404, method == "HEAD" ? "text/plain" : "application/json", method == "HEAD" ? "" : Error("no song " + id));
        else if (method == "HEAD") Reply(resp, 200, "audio/" + songs[id].Key, new byte[0]);
        else Reply(resp, 200, "audio/" + songs[id].Key, songs[id].Value);
    }

    static Dictionary<string, object> Parse(byte[] body)
    {
        return body.Length == 0 ? new Dictionary<string, object>()
            : (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(body));
    }

    static string NewId()
    {
        const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        var sb = new StringBuilder();
        for (int i = 0; i < 10; i++) sb.Append(chars[random.Next(chars.Length)]);
        return sb.ToString();
    }

    static string Error(string message)
    {
        return Json.Serialize(new Dictionary<string, object> { { "error", message } });
    }

    static void Reply(HttpListenerResponse resp, int status, string type, string text)
    {
        Reply(resp, status, type, Encoding.UTF8.GetBytes(text));
    }

    static void Reply(HttpListenerResponse resp, int status, string type, byte[] data)
    {
        resp.StatusCode = status;
        resp.ContentType = type;
        resp.ContentLength64 = data.Length;
        resp.OutputStream.Write(data, 0, data.Length);
        resp.Close();
    }
}
