/*
 * Shared test fixture: the static constructor points configuration at a new temporary folder,
 * loads settings and starts one Server on a free loopback port. Http sends raw HTTP/1.1 over TCP
 * to that server, or to any port passed in. Token pairs once with the configured PIN so Get and
 * Cmd can reach authenticated endpoints. Tests start extra servers through NewServer, and the
 * assembly attribute stops tests running in parallel because they all share Config and this
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Garra.Tests
{
    /// <summary>Um hub de teste: pasta de configurações nova e o Server ouvindo numa porta livre.</summary>
    public static class Hub
    {
        /// <summary>
        /// A new GUID per run keeps each run's settings apart from earlier runs.
        /// </summary>
        public static readonly string Home = Path.Combine(Path.GetTempPath(), "garra-tests-" + Guid.NewGuid().ToString("N"));
        internal static readonly Server Server;
        public static readonly int Port;

        static Hub()
        {
            // ApplicationData (settings and OBS's file) points here
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
            // Config.Dir is set before Config.Load so the loaded settings and files written later,
            // such as erros.txt, land under Home.
            Config.Dir = Path.Combine(Home, "Garra");
            Config.Load();
            Server = NewServer(out Port);
        }

        internal static Server NewServer(out int port)
        {
            // Binding to port 0 makes the OS pick a free port, and stopping the listener right
            // away releases it so the Server can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var s = new Server { WwwDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www") };
            // Start returns false on failure, and s.Error becomes the assertion message.
            Assert.True(s.Start(port), s.Error);
            return s;
        }

        /// <summary>
        /// The default Origin header is a non-loopback address, so the server treats these requests
        /// as coming from another device; the tests pass origin null to act as this PC.
        /// </summary>
        public const string Phone = "http://192.0.2.50:5000";

        /// <summary>Pedido HTTP cru; origin null = "este PC".</summary>
        public static (int status, string body) Http(string method, string path, string body = null, string origin = Phone, int port = 0, string host = null)
        {
            // A port of 0 means the shared hub.
            if (port == 0) port = Port;
            using (var c = new TcpClient("127.0.0.1", port))
            {
                var b = Encoding.UTF8.GetBytes(body ?? "");
                // Content-Length is always sent, as 0 when there is no body, and Host defaults to
                // the address actually dialed.
                var head = method + " " + path + " HTTP/1.1\r\nHost: " + (host ?? "127.0.0.1:" + port) + "\r\n" +
                           (origin == null ? "" : "Origin: " + origin + "\r\n") + "Content-Length: " + b.Length + "\r\n\r\n";
                var s = c.GetStream();
                var h = Encoding.ASCII.GetBytes(head);
                s.Write(h, 0, h.Length);
                s.Write(b, 0, b.Length);
                // ReadToEnd returns only when the server closes the connection, so this reads
                // exactly one response.
                var text = new StreamReader(s, Encoding.UTF8).ReadToEnd();
                int i = text.IndexOf("\r\n\r\n");
                // The status code is the three characters after "HTTP/1.1 " (for "HTTP/1.1 403
                // Forbidden", offsets 9 to 11 give 403), and the body is everything after the
                // blank line that ends the headers.
                return (int.Parse(text.Substring(9, 3)), text.Substring(i + 4));
            }
        }

        public static void Wait(Func<bool> done)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then returns without failing, so
            // callers assert afterwards.
            for (int i = 0; i < 100 && !done(); i++) System.Threading.Thread.Sleep(100);
        }

        public static Dictionary<string, object> Json(string s) { return Server.Js.Deserialize<Dictionary<string, object>>(s); }

        static string token;
        public static string Token
        {
            get
            {
                // Pairs lazily the first time it is read and caches the token for every later call
                // in the run.
                if (token == null)
                    token = (string)Json(Http("POST", "/api/pair", "{\"pin\":\"" + Config.Current.Pin + "\",\"device\":\"Teste\"}").body)["token"];
                return token;
            }
        }

        /// <summary>
        /// Adds the token as the t query parameter, joining with &amp; when the path already has a
        /// query.
        /// </summary>
        public static Dictionary<string, object> Get(string path) { return Json(Http("GET", path + (path.Contains("?") ? "&" : "?") + "t=" + Token).body); }
        public static Dictionary<string, object> Cmd(string json) { return Json(Http("POST", "/api/cmd?t=" + Token, json).body); }
    }
}
