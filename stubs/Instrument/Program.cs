// Stand-in for the instrument that a PC service connects to (a device, not rebuilt here): an HTTP listener
// on 127.0.0.1 and the port given on its command line. GET /metadata answers 200; every POST answers 200
// and is printed as one line: its path and body.
using System;
using System.IO;
using System.Net;

namespace Instrument
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? args[0] : "8080";
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Instrument stand-in listening on http://127.0.0.1:" + port + "/");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                if (request.HttpMethod == "POST")
                {
                    using (var reader = new StreamReader(request.InputStream))
                    {
                        Console.WriteLine(request.Url.AbsolutePath + " " + reader.ReadToEnd());
                    }
                    context.Response.StatusCode = 200;
                }
                else
                {
                    context.Response.StatusCode = request.Url.AbsolutePath == "/metadata" ? 200 : 404;
                }
                context.Response.Close();
            }
        }
    }
}
