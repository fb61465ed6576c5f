// Stand-in for the patch update server that the font patch (003) asks. Listens on 127.0.0.1 and
// answers GET .../api/v1/updateCheck/check?appId=...&versionCode=N with the JSON that the patch
// reads, computed per request from its own arguments:
//     UpdateServer <port> <latestVersionCode> <downloadUrl>
using System;
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace UpdateServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: UpdateServer <port> <latestVersionCode> <downloadUrl>");
                Environment.Exit(2);
            }

            int port = int.Parse(args[0], CultureInfo.InvariantCulture);
            int latest = int.Parse(args[1], CultureInfo.InvariantCulture);
            string downloadUrl = args[2];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Update server on http://127.0.0.1:" + port + "/api/v1/updateCheck/check (latest " + latest + ")");

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                int status = 200;
                string body;
                int versionCode;
                if (request.HttpMethod != "GET" || !request.Url.AbsolutePath.EndsWith("/api/v1/updateCheck/check", StringComparison.Ordinal))
                {
                    status = 404;
                    body = "{\"error\":\"not found\"}";
                }
                else if (!int.TryParse(request.QueryString["versionCode"], NumberStyles.None, CultureInfo.InvariantCulture, out versionCode))
                {
                    status = 400;
                    body = "{\"error\":\"versionCode is required\"}";
                }
                else
                {
                    body = JsonSerializer.Serialize(new
                    {
                        updateAvailable = versionCode < latest,
                        latestVersionCode = latest,
                        downloadUrl = downloadUrl,
                    });
                }

                Console.WriteLine(request.HttpMethod + " " + request.Url.PathAndQuery + " -> " + status + " " + body);
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
