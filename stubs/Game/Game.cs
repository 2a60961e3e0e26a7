/*
 * Stand-in for the racing game; not the real game. It prints the arguments it was started with,
 * takes its server address from the first http(s) address in ParseOctane.dll beside it (the file
 * the launcher patches), sends each line of standard input, "METHOD PATH [BODY]", to that address,
 * prints the status and the reply, and exits at the end of its input.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

class Game
{
    static void Main(string[] args)
    {
        Console.WriteLine("Game args: " + string.Join(" ", args));
        string dll = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ParseOctane.dll"), Encoding.ASCII);
        string server = Regex.Match(dll, "https?://[A-Za-z0-9.:-]+").Value;
        Console.WriteLine("Game server: " + server);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] parts = line.Trim().Split(new[] { ' ' }, 3);
            if (parts.Length < 2) continue;
            var req = (HttpWebRequest)WebRequest.Create(server + parts[1]);
            req.Method = parts[0].ToUpperInvariant();
            req.Timeout = 120000;
            if (parts.Length > 2)
            {
                byte[] body = Encoding.UTF8.GetBytes(parts[2]);
                req.ContentType = "application/json";
                req.ContentLength = body.Length;
                using (var stream = req.GetRequestStream()) stream.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e)
            {
                resp = e.Response as HttpWebResponse;
                if (resp == null) { Console.WriteLine("Game error: " + e.Message); continue; }
            }
            using (resp)
            using (var reader = new StreamReader(resp.GetResponseStream()))
                Console.WriteLine((int)resp.StatusCode + " " + reader.ReadToEnd());
        }
    }
}
