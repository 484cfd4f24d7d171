/*
 * Stand-in for the cloud image store, an outside server that can't be had here. It serves the
 * requests of Common.CloudUtil on 127.0.0.1 and keeps buckets, folders and files on disk under root.
 * Start: mono ImageStore.exe root=DIR port=8090 ak=KEY sk=SECRET [domain=127.0.0.1:8090] [quota=BYTES]
 * With domain, every bucket answers "domain/bucket" as its bound domain; with quota, an upload that
 * would pass that many stored bytes answers 507 (storage full).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

class ImageStore
{
    static Dictionary<string, string> settings;

    static void Main(string[] args)
    {
        settings = args.Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(a => a[0], a => a[1]);
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + settings["port"] + "/");
        listener.Start();
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            int status;
            byte[] answer;
            try
            {
                status = handle(context.Request, out answer);
            }
            catch (Exception ex)
            {
                status = 500;
                answer = Encoding.UTF8.GetBytes(ex.Message);
            }
            context.Response.StatusCode = status;
            context.Response.ContentLength64 = answer.Length;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }

    static byte[] text(string s)
    {
        return Encoding.UTF8.GetBytes(s);
    }

    static int handle(HttpListenerRequest request, out byte[] answer)
    {
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        string root = settings["root"];
        byte[] body;
        using (MemoryStream buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }
        if (!path.StartsWith("/api/"))
        {
            string file = root + path;
            answer = File.Exists(file) ? File.ReadAllBytes(file) : text("not found");
            return File.Exists(file) ? 200 : 404;
        }
        if (path == "/api/refresh")
        {
            string file = root + Uri.UnescapeDataString(new Uri(Encoding.UTF8.GetString(body)).AbsolutePath);
            answer = text(File.Exists(file) ? "refreshed" : "not found");
            return File.Exists(file) ? 200 : 404;
        }
        string[] auth = (request.Headers["Authorization"] ?? "").Split(new[] { ':' }, 2);
        using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(settings["sk"])))
        {
            string sign = Convert.ToBase64String(hmac.ComputeHash(text(request.HttpMethod + " " + path)));
            if (auth.Length < 2 || auth[0] != settings["ak"] || auth[1] != sign)
            {
                answer = text("wrong key or secret");
                return 403;
            }
        }
        string[] parts = path.Split(new[] { '/' }, 4);
        string verb = request.HttpMethod + " " + parts[2];
        string target = Path.Combine(root, parts[3]);
        string bucket = Path.Combine(root, parts[3].Split('/')[0]);
        answer = text("ok");
        if (verb == "GET bucket") return Directory.Exists(bucket) ? 200 : 404;
        if (verb == "PUT bucket")
        {
            if (Directory.Exists(bucket)) return 409;
            Directory.CreateDirectory(bucket);
            return 200;
        }
        if (!Directory.Exists(bucket))
        {
            answer = text("no such bucket");
            return 404;
        }
        switch (verb)
        {
            case "PUT folder":
                Directory.CreateDirectory(target);
                return 200;
            case "PUT file":
                long used = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
                if (settings.ContainsKey("quota") && used + body.Length > long.Parse(settings["quota"]))
                {
                    answer = text("storage full");
                    return 507;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, body);
                return 200;
            case "POST rename":
                string renamed = Path.Combine(Path.GetDirectoryName(target), request.QueryString["to"]);
                if (File.Exists(target)) File.Move(target, renamed);
                else if (Directory.Exists(target)) Directory.Move(target, renamed);
                else return 404;
                return 200;
            case "GET domain":
                if (!settings.ContainsKey("domain")) return 404;
                answer = text(settings["domain"] + "/" + parts[3]);
                return 200;
        }
        answer = text("unknown request");
        return 400;
    }
}
