// Stand-in for the vendor's diagnostic server: a loopback HTTP server that takes
// the POST to /rest/diagnostic that VShared.Util sends and prints its form fields.
using System;
using System.IO;
using System.Net;

namespace DiagnosticServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string prefix = $"http://127.0.0.1:{(args.Length > 0 ? args[0] : "8085")}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                Console.WriteLine(request.HttpMethod + " " + request.Url.AbsolutePath);
                if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/rest/diagnostic")
                {
                    foreach (string field in new StreamReader(request.InputStream).ReadToEnd().Split('&'))
                    {
                        string[] pair = field.Split('=');
                        Console.WriteLine("  " + WebUtility.UrlDecode(pair[0]) + " = " + WebUtility.UrlDecode(pair.Length > 1 ? pair[1] : ""));
                    }
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
        }
    }
}
