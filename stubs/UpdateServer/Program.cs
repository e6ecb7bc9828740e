// Stand-in for the update server, which can't be had here. Not the real service.
// Usage: UpdateServer <port> <release folder>. Listens on 127.0.0.1 only. The release folder holds a folder
// per channel, each with the package zip and version.json (version_num, update_explain, force_update, revision_id).
//   GET /version?channel=C   -> {"status":true,"result":{...version.json, hashcode: MD5 of the zip, download_address}}
//   GET /download/C/<file>   -> the file's bytes; "Range: bytes=N-" answers 206 with the bytes from N on
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

var port = int.Parse(args[0]);
var release = Path.GetFullPath(args[1]);
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"update server stand-in on http://127.0.0.1:{port}/ serving {release}");
while (true)
{
    var context = listener.GetContext();
    try
    {
        Handle(context);
    }
    catch (Exception ex)
    {
        Console.WriteLine(ex);
        context.Response.StatusCode = 500;
    }
    context.Response.Close();
}

void Handle(HttpListenerContext context)
{
    var request = context.Request;
    var response = context.Response;
    Console.WriteLine($"{request.HttpMethod} {request.RawUrl} {request.Headers["Range"]}");
    var path = request.Url.AbsolutePath;
    if (path == "/version")
    {
        var folder = Path.Combine(release, request.QueryString["channel"] ?? "");
        var zip = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").FirstOrDefault() : null;
        var json = new JavaScriptSerializer();
        object answer = new { status = false };
        if (zip != null && File.Exists(Path.Combine(folder, "version.json")))
        {
            var result = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(folder, "version.json")));
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(zip))
                result["hashcode"] = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            result["download_address"] = $"{request.Url.GetLeftPart(UriPartial.Authority)}/download/{Path.GetFileName(folder)}/{Path.GetFileName(zip)}";
            answer = new { status = true, result };
        }
        var body = Encoding.UTF8.GetBytes(json.Serialize(answer));
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
        return;
    }

    var parts = path.Split('/');
    var file = parts.Length == 4 && parts[1] == "download" ? Path.Combine(release, parts[2], parts[3]) : null;
    if (file == null || parts[3].Contains("..") || !File.Exists(file))
    {
        response.StatusCode = 404;
        return;
    }
    var bytes = File.ReadAllBytes(file);
    var range = request.Headers["Range"];
    var from = range != null && range.StartsWith("bytes=") ? long.Parse(range.Substring(6).TrimEnd('-')) : 0;
    if (from > 0)
    {
        response.StatusCode = 206;
        response.AddHeader("Content-Range", $"bytes {from}-{bytes.Length - 1}/{bytes.Length}");
    }
    response.ContentType = "application/octet-stream";
    response.ContentLength64 = bytes.Length - from;
    response.OutputStream.Write(bytes, (int)from, (int)(bytes.Length - from));
}
