// Stand-in for the web services the add-in calls (licence, updates, market, AOI token,
// telemetry, feedback, elevation, translation) and for the QGIS plug-in's HTTP endpoint:
// one HttpListener on 127.0.0.1. The add-in reaches it through TABLEGIS_SERVICE_BASE, which
// turns https://<host>/<path> into http://127.0.0.1:<port>/<host>/<path>.
//   mono Services.exe --port 8765 [--qgis-port 19871] [--data <folder>]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace Services
{
    /// <summary>What a route answers: a status, a content type and the body.</summary>
    internal class Reply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body;

        public static Reply Json(object value, int status = 200)
        {
            return new Reply { Status = status, Body = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(value)) };
        }

        public static Reply Text(string text, string contentType, int status = 200)
        {
            return new Reply { Status = status, ContentType = contentType, Body = Encoding.UTF8.GetBytes(text) };
        }

        public static Reply NotFound() { return Text("not found", "text/plain", 404); }
    }

    /// <summary>One request: the path after the host, the query and the form fields of a POST.</summary>
    internal class Call
    {
        public string Method;
        public string Path;
        public NameValueCollection Query;
        public NameValueCollection Form;

        /// <summary>A field from the form, else from the query.</summary>
        public string this[string name] { get { return Form[name] ?? Query[name]; } }
    }

    /// <summary>The service hosts a route class answers, e.g. [Hosts("license.example")].</summary>
    [AttributeUsage(AttributeTargets.Class)]
    internal class HostsAttribute : Attribute
    {
        public HostsAttribute(params string[] names) { Names = names; }
        public string[] Names { get; }
    }

    internal static class Program
    {
        /// <summary>The folder of the services' data (data/ beside the program unless --data is given).</summary>
        public static string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");

        /// <summary>
        /// Routes by host, from each class marked [Hosts]: its static Handle(Call) gets the path after
        /// the host and returns null for a path it does not serve, so several classes can share a host.
        /// </summary>
        private static readonly Dictionary<string, List<Func<Call, Reply>>> Hosts = new Dictionary<string, List<Func<Call, Reply>>>(StringComparer.OrdinalIgnoreCase);

        static Program()
        {
            foreach (var t in typeof(Program).Assembly.GetTypes())
                foreach (HostsAttribute a in t.GetCustomAttributes(typeof(HostsAttribute), false))
                    foreach (var host in a.Names)
                    {
                        if (!Hosts.ContainsKey(host)) Hosts[host] = new List<Func<Call, Reply>>();
                        Hosts[host].Add((Func<Call, Reply>)Delegate.CreateDelegate(typeof(Func<Call, Reply>), t.GetMethod("Handle")));
                    }
        }

        private static int Main(string[] args)
        {
            int port = 8765, qgisPort = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--qgis-port") qgisPort = int.Parse(args[i + 1]);
                else if (args[i] == "--data") Data = Path.GetFullPath(args[i + 1]);
            }
            Console.OutputEncoding = new UTF8Encoding(false);

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            if (qgisPort > 0) listener.Prefixes.Add("http://127.0.0.1:" + qgisPort + "/");
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port + (qgisPort > 0 ? " and QGIS on 127.0.0.1:" + qgisPort : ""));
            while (true)
            {
                var ctx = listener.GetContext();
                try { Answer(ctx, ctx.Request.Url.Port == qgisPort); }
                catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
            }
        }

        private static void Answer(HttpListenerContext ctx, bool qgis)
        {
            var req = ctx.Request;
            string body = "";
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            string path = req.Url.AbsolutePath;
            var call = new Call
            {
                Method = req.HttpMethod,
                Query = HttpUtility.ParseQueryString(req.Url.Query, Encoding.UTF8),
                Form = HttpUtility.ParseQueryString(body, Encoding.UTF8)
            };
            Reply reply = null;
            List<Func<Call, Reply>> routes;
            if (qgis)
            {
                call.Path = path;
                routes = new List<Func<Call, Reply>> { Qgis.Handle };
            }
            else
            {
                // /<host>/<path>
                string[] parts = path.TrimStart('/').Split(new[] { '/' }, 2);
                call.Path = "/" + (parts.Length > 1 ? parts[1] : "");
                Hosts.TryGetValue(parts[0], out routes);
            }
            foreach (var route in routes ?? new List<Func<Call, Reply>>())
                if ((reply = route(call)) != null) break;
            reply = reply ?? Reply.NotFound();
            Console.WriteLine($"{req.HttpMethod} {req.Url.PathAndQuery} {(body.Length > 0 ? body + " " : "")}-> {reply.Status}");
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = reply.Body.Length;
            ctx.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            ctx.Response.Close();
        }
    }
}
