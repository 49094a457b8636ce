// Stand-in for the TalriTec patch server, which can't be had here. It serves the folder named by its
// argument on http://127.0.0.1:44480/ until stopped: manifest.json, manifest.sig and f/<path>, gzip-
// compressed. It signs with an RSA key that it creates at start, not the publisher's, so the patcher
// rejects its manifest.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class PatchServer
{
    static void Main(string[] args)
    {
        string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        List<Dictionary<string, object>> files = new List<Dictionary<string, object>>();
        foreach (string path in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
        {
            byte[] data = File.ReadAllBytes(path);
            Dictionary<string, object> entry = new Dictionary<string, object>();
            entry["p"] = path.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/');
            entry["s"] = data.Length;
            using (SHA256 sha = SHA256.Create())
                entry["h"] = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            files.Add(entry);
        }
        Dictionary<string, object> manifest = new Dictionary<string, object>();
        manifest["issued"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        manifest["files"] = files;
        byte[] manifestBytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(manifest));
        byte[] signature;
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            signature = Encoding.ASCII.GetBytes(Convert.ToBase64String(rsa.SignData(manifestBytes, CryptoConfig.MapNameToOID("SHA256"))));

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:44480/");
        listener.Start();
        Console.WriteLine("Serving " + root + " with " + files.Count + " files on port 44480");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            HttpListenerResponse response = context.Response;
            string url = context.Request.Url.AbsolutePath;
            byte[] body = null;
            if (url == "/manifest.json") body = manifestBytes;
            else if (url == "/manifest.sig") body = signature;
            else if (url.StartsWith("/f/"))
            {
                string local = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(url.Substring(3))));
                if (local.StartsWith(root) && File.Exists(local))
                {
                    byte[] data = File.ReadAllBytes(local);
                    MemoryStream packed = new MemoryStream();
                    using (GZipStream gzip = new GZipStream(packed, CompressionMode.Compress))
                        gzip.Write(data, 0, data.Length);
                    body = packed.ToArray();
                    response.AddHeader("Content-Encoding", "gzip");
                }
            }
            if (body == null) response.StatusCode = 404;
            else
            {
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
            }
            response.Close();
        }
    }
}
