/*
 * Integration tests of pairing and access rules over raw HTTP, against the shared hub or a private
 * server. Pairing with the PIN yields a token that opens the API and survives reloading settings.
 * Wrong PINs get refused and then blocked, while a request from this PC pairs without a PIN.
 * Pending pair requests are capped, and /api/info and some static pages answer only this PC.
 * Errors are appended to a log file. Tests that use up a limit run their own server so the shared
 * one stays usable.
 */
using System.IO;
using Xunit;
using static Garra.Tests.Hub;

namespace Garra.Tests
{
    public class PairingTests
    {
        [Fact]
        public void PairWithCode_TokenOpensApi_AndSurvivesNewLoad()
        {
            // hello answers without a token, while a missing or unknown token gets 401.
            Assert.Equal(true, Json(Http("GET", "/api/hello").body)["approve"]);
            Assert.Equal(401, Http("GET", "/api/state?t=inventado").status);
            Assert.Equal(401, Http("GET", "/api/state").status);

            var r = Http("POST", "/api/pair", "{\"pin\":\"" + Config.Current.Pin + "\",\"device\":\"Moto\"}");
            Assert.Equal(200, r.status);
            var token = (string)Json(r.body)["token"];
            // Only the length of the token is checked, at least 16 characters.
            Assert.True(token.Length >= 16);
            Assert.Equal(200, Http("GET", "/api/state?t=" + token).status);

            // "restart": settings read again from config.json
            var pin = Config.Current.Pin;
            // Config.Load reads the settings again from disk, so the PIN and the paired device
            // must persist, and the running server keeps accepting the token.
            Config.Load();
            Assert.Equal(pin, Config.Current.Pin);
            Assert.Equal("Moto", Config.FindDevice(token).Name);
            // An empty token must match no device.
            Assert.Null(Config.FindDevice(""));
            Assert.Equal(200, Http("GET", "/api/state?t=" + token).status);
        }

        [Fact]
        public void WrongCode_403_FiveTimes_429_ButThisPcNeedsNoCode()
        {
            int port;
            var s = NewServer(out port);
            try
            {
                // Picks a PIN that surely differs from the real one.
                string wrong = Config.Current.Pin == "000000" ? "111111" : "000000";
                for (int i = 0; i < 5; i++)
                    Assert.Equal(403, Http("POST", "/api/pair", "{\"pin\":\"" + wrong + "\"}", port: port).status);
                // After five 403 responses even the correct PIN gets 429 from this server.
                Assert.Equal(429, Http("POST", "/api/pair", "{\"pin\":\"" + Config.Current.Pin + "\"}", port: port).status);
            }
            finally { s.Stop(); }
            // Runs against the shared hub after s has stopped; with no Origin the request counts
            // as this PC and pairs without a PIN.
            var pc = Http("POST", "/api/pair", "{\"device\":\"PC\"}", origin: null);
            Assert.Equal(200, pc.status);
            Assert.NotNull(Config.FindDevice((string)Json(pc.body)["token"]));
        }

        [Fact]
        public void PairRequest_AtMostThreePending_UnknownIdIs404()
        {
            int port;
            var s = NewServer(out port);
            try
            {
                for (int i = 0; i < 3; i++)
                    Assert.Equal(200, Http("POST", "/api/pairreq", "{\"device\":\"X\"}", port: port).status);
                // A fourth pending request gets 429, and an id the server never issued gets 404.
                Assert.Equal(429, Http("POST", "/api/pairreq", "{\"device\":\"X\"}", port: port).status);
                Assert.Equal(404, Http("GET", "/api/pairreq?id=nada", port: port).status);
            }
            finally { s.Stop(); }
        }

        [Fact]
        public void Info_OnlyForThisPc()
        {
            // With no Origin the request counts as this PC, which is shown the PIN and port.
            var pc = Json(Http("GET", "/api/info", origin: null).body);
            Assert.Equal(Config.Current.Pin, pc["pin"]);
            Assert.Equal(Config.Current.Port, pc["port"]);
            // The default phone origin is refused.
            Assert.Equal(403, Http("GET", "/api/info").status);
            // a page served by the hub itself (Origin equal to Host) also counts as this PC
            Assert.Equal(200, Http("GET", "/api/info", origin: "http://127.0.0.1:" + Port).status);
            // a name (not an IP or localhost) can point anywhere: a page under it is not this PC
            Assert.Equal(403, Http("GET", "/api/info", origin: null, host: "meupc.example:" + Port).status);
            Assert.Equal(403, Http("GET", "/api/info", origin: "http://meupc.example:" + Port, host: "meupc.example:" + Port).status);
            Assert.Equal(200, Http("GET", "/api/info", origin: "http://localhost:" + Port, host: "localhost:" + Port).status);
        }

        [Fact]
        public void StaticFiles()
        {
            var home = Http("GET", "/", origin: null);
            Assert.Equal(200, home.status);
            // The home page is served to this PC and refers to the pairing endpoint.
            Assert.Contains("/api/pair", home.body);
            // connect.html is refused to the phone origin, also when the path is disguised with
            // "/./".
            Assert.Equal(403, Http("GET", "/connect.html").status);
            Assert.Equal(403, Http("GET", "/./connect.html").status);
            Assert.Contains("/api/info", Http("GET", "/connect.html", origin: null).body);
            // A path that climbs out of www with ".." is refused even for this PC.
            Assert.Equal(403, Http("GET", "/../Garra.exe", origin: null).status);
            Assert.Equal(404, Http("GET", "/nada.html", origin: null).status);
        }

        [Fact]
        public void ErrorLog_AppendsToErrosTxt()
        {
            // Program.Log writes erros.txt inside Config.Dir, which Hub points at the temporary
            // folder.
            Program.Log(new System.Exception("falha de teste"));
            Assert.Contains("falha de teste", File.ReadAllText(Path.Combine(Config.Dir, "erros.txt")));
        }
    }
}
