// Stand-in for the update download server and the installer it hands out (Help > Update).
// "UpdateServer.exe [port]" serves this program's own file, as EFTServer.exe, on
// http://127.0.0.1:port/ (default 8087). Started with installer arguments (/clone_wait ...),
// as EFTServer does with the file it downloaded, it only records that it ran.
using System;
using System.IO;
using System.Net;

namespace UpdateServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var self = typeof(Program).Assembly.Location;
            if (args.Length > 0 && args[0].StartsWith("/"))
            {
                var line = $"{DateTime.Now:s} update installer started: {string.Join(" ", args)}";
                Console.WriteLine(line);
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "EFTServer.update.log"), line + Environment.NewLine);
                return 0;
            }

            var prefix = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8087")}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine($"Serving {self} as {prefix}EFTServer/EFTServer.exe");
            while (true)
            {
                var context = listener.GetContext();
                Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath}");
                using (var response = context.Response)
                {
                    if (!context.Request.Url.AbsolutePath.EndsWith("/EFTServer.exe", StringComparison.OrdinalIgnoreCase))
                    {
                        response.StatusCode = 404;
                        continue;
                    }
                    var data = File.ReadAllBytes(self);
                    response.ContentType = "application/octet-stream";
                    response.ContentLength64 = data.Length;
                    response.OutputStream.Write(data, 0, data.Length);
                }
            }
        }
    }
}
