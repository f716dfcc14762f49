/*
 * Controls access and routes every request path. Route answers OPTIONS first, then the open
 * endpoints (hello, both pairing flows, and /api/info, which only the PC may read), then the
 * token-protected /api endpoints, and sends everything else to Static. A caller is accepted either
 * through FromThisPc or by a paired device token in the "t" query value. Pairing by PIN at
 * /api/pair is limited by badPins and lockUntil under pinLock. Pairing by approval at /api/pairreq
 * keeps requests in pairReqs until ResolvePair runs, while the device polls for its token; both
 * flows end in Config.AddDevice.
 */
using System;
using System.Collections.Generic;

namespace Garra
{
    partial class Server
    {
        // Token vai na query (?t=) porque <img src="/api/icon"> não manda header.
        Device Auth(Request r)
        {
            // The PC's own requests get a Device with an empty token and are not looked up in
            // Config.
            if (FromThisPc(r)) return new Device { Name = "Este PC", Token = "" }; // próprio computador é sempre confiável
            // A null result makes Route answer 401.
            var d = Config.FindDevice(r.Q("t"));
            // LastSeen holds only the local time of day, for example "14:03:27".
            if (d != null) d.LastSeen = DateTime.Now.ToString("HH:mm:ss");
            return d;
        }

        // Pedido do próprio PC: vem do loopback, com Host em IP ou localhost (um nome de fora pode
        // ter sido apontado para 127.0.0.1), e de uma página servida por aqui
        // (sem Origin, ou com Origin igual ao Host).
        static bool FromThisPc(Request r)
        {
            // Requests not flagged IsLocal are rejected before any header is checked.
            if (!r.IsLocal) return false;
            string origin, host;
            Uri u;
            if (r.Headers.TryGetValue("Host", out host) && !(Uri.TryCreate("http://" + host, UriKind.Absolute, out u) &&
                (u.IsLoopback || u.HostNameType != UriHostNameType.Dns))) return false;
            if (!r.Headers.TryGetValue("Origin", out origin)) return true;
            if (host == null) return false;
            return Uri.TryCreate(origin, UriKind.Absolute, out u) &&
                   string.Equals(u.Authority, host, StringComparison.OrdinalIgnoreCase);
        }

        // 5 palpites errados no código → espera 1 minuto.
        DateTime lockUntil = DateTime.MinValue;
        /// <summary>
        /// badPins counts wrong PINs since the last success or lockout. lockUntil is the moment
        /// /api/pair accepts attempts again.
        /// </summary>
        int badPins;
        readonly object pinLock = new object(); // um palpite por vez: contador e espera valem entre threads

        // Pedidos de pareamento "aberto" (sem código): o aparelho mostra o nome e
        // espera o PC aprovar aqui.
        readonly Dictionary<string, PairReq> pairReqs = new Dictionary<string, PairReq>();
        /// <summary>
        /// Id is the first 16 characters of a new token. Token stays null until the request is
        /// approved.
        /// </summary>
        public class PairReq
        {
            public string Id, Device, Ip;
            public string Token;
            public string Status = "pending"; // pending | ok | denied | expired
            public DateTime At = DateTime.Now;
        }
        /// <summary>
        /// Raised after a new request is stored, outside the pairReqs lock. Exceptions from
        /// handlers are swallowed.
        /// </summary>
        public event Action<PairReq> PairAsked;
        public void ResolvePair(string id, bool allow)
        {
            lock (pairReqs)
            {
                PairReq p;
                // Unknown ids and requests already ok, denied or expired are ignored. A device is
                // therefore added at most once per request, even if the call repeats.
                if (!pairReqs.TryGetValue(id, out p) || p.Status != "pending") return;
                if (allow)
                {
                    // The new token is kept on the request until the device collects it with a GET
                    // poll.
                    var d = Config.AddDevice(p.Device);
                    p.Token = d.Token;
                    p.Status = "ok";
                    Note("Novo aparelho aprovado: " + d.Name);
                }
                else { p.Status = "denied"; Note("Pedido recusado: " + p.Device); }
            }
        }

        /// <summary>
        /// POST creates a request. Any other method polls an existing one by its "id" query value.
        /// </summary>
        Response PairRequest(Request r)
        {
            if (r.Method == "POST")
            {
                var b = ParseBody(r.Body);
                var dev = Str(b, "device");
                // A missing name defaults to "Celular", and names longer than 60 characters are
                // cut to 60.
                if (string.IsNullOrEmpty(dev)) dev = "Celular";
                if (dev.Length > 60) dev = dev.Substring(0, 60);
                PairReq req;
                lock (pairReqs)
                {
                    // limpa antigos; evita flood: máx 3 pedidos pendentes ao mesmo tempo
                    var expired = new List<string>();
                    // Requests older than 120 s are dropped whatever their status. An approved
                    // token not collected in that time is lost, and the next poll gets 404. This
                    // cleanup runs only on POST.
                    foreach (var kv in pairReqs)
                        if ((DateTime.Now - kv.Value.At).TotalSeconds > 120) expired.Add(kv.Key);
                    foreach (var k in expired) pairReqs.Remove(k);
                    int pend = 0;
                    // Only pending requests count toward the limit, so a fourth pending request at
                    // the same time gets 429.
                    foreach (var kv in pairReqs) if (kv.Value.Status == "pending") pend++;
                    if (pend >= 3) return Response.Json(429, Err("Muitos pedidos ao mesmo tempo. Aguarde um pouco."));

                    req = new PairReq { Id = Config.NewToken().Substring(0, 16), Device = dev, Ip = r.Remote.ToString() };
                    pairReqs[req.Id] = req;
                }
                var a = PairAsked;
                if (a != null) { try { a(req); } catch { } }
                var ok = Ok(); ok["id"] = req.Id; ok["name"] = Environment.MachineName;
                return Response.Json(200, ok);
            }
            lock (pairReqs)
            {
                PairReq req;
                if (!pairReqs.TryGetValue(r.Q("id") ?? "", out req))
                    return Response.Json(404, Err("Pedido expirou. Tente de novo."));
                // A pending request is marked expired after 90 s, but only when it is polled. It
                // stays in the map until a later POST cleans it up.
                if ((DateTime.Now - req.At).TotalSeconds > 90 && req.Status == "pending") req.Status = "expired";
                var o = Ok();
                o["status"] = req.Status;
                o["name"] = Environment.MachineName;
                // The token is handed out once: the request is removed on the "ok" poll, so a
                // second poll gets 404.
                if (req.Status == "ok") { o["token"] = req.Token; pairReqs.Remove(req.Id); }
                return Response.Json(200, o);
            }
        }

        Response Route(Request r)
        {
            // The reply is an empty 204; Write adds the CORS headers to it as it does to every
            // response.
            if (r.Method == "OPTIONS") return new Response { Status = 204 };
            string p = r.Path;

            if (p == "/api/hello")
            {
                var o = Ok();
                o["app"] = "garra-hub"; o["v"] = Program.Version;
                o["name"] = Environment.MachineName;
                o["approve"] = true; // este PC aceita pareamento por aprovação (sem código)
                return Response.Json(200, o);
            }

            if (p == "/api/pairreq") return PairRequest(r);

            // The lockout check comes before the PC test, so during a lockout even the PC gets
            // 429.
            if (p == "/api/pair" && r.Method == "POST")
            lock (pinLock)
            {
                // Duas formas de parear aqui: (1) no próprio PC; (2) com o código digitado.
                if (DateTime.Now < lockUntil)
                    return Response.Json(429, Err("Muitas tentativas. Aguarde um minuto."));
                var b = ParseBody(r.Body);
                var pin = Str(b, "pin");
                var dev = Str(b, "device");
                // The PC skips the PIN test. Any other caller must send a pin equal to
                // Config.Current.Pin, and a missing pin is null.
                if (!FromThisPc(r) && pin != Config.Current.Pin)
                {
                    // The fifth wrong PIN in a row resets the count and blocks all callers for 60
                    // s.
                    if (++badPins >= 5) { badPins = 0; lockUntil = DateTime.Now.AddSeconds(60); }
                    Note("Código incorreto digitado em " + r.Remote);
                    return Response.Json(403, Err("Código incorreto"));
                }
                badPins = 0;
                // Unlike /api/pairreq, no default name or length limit is applied to dev here.
                var d = Config.AddDevice(dev);
                Note("Novo aparelho pareado: " + d.Name);
                var o = Ok(); o["token"] = d.Token; o["name"] = Environment.MachineName;
                return Response.Json(200, o);
            }

            if (p == "/api/info") // só o PC pode ler o código
            {
                if (!FromThisPc(r)) return Response.Json(403, Err("Só no próprio PC"));
                var o = Ok();
                o["ips"] = LocalIps();
                o["port"] = Config.Current.Port;
                o["pin"] = Config.Current.Pin;
                o["name"] = Environment.MachineName;
                return Response.Json(200, o);
            }

            // Any other /api path needs Auth first, so an unpaired caller gets 401 even for paths
            // that do not exist.
            if (p.StartsWith("/api/"))
            {
                var d = Auth(r);
                if (d == null) return Response.Json(401, Err("Aparelho não pareado"));

                switch (p)
                {
                    case "/api/state": return Response.Json(200, State());
                    case "/api/cmd": return Cmd(ParseBody(r.Body));
                    case "/api/obs": return Response.Json(200, SystemCtl.ObsInfo(Config.Current.ShareObs));
                    // Only "force=1" forces the reload; any other value counts as false.
                    case "/api/launchers": return Response.Json(200, LaunchersJson(r.Q("force") == "1"));
                    case "/api/icon":
                    {
                        // The key is turned into an application path, and icons are cached by that
                        // path.
                        var icon = Audio.AppPath(r.Q("key") ?? "");
                        var png = icon == null ? null : IconCache(icon);
                        if (png == null) return Response.Json(404, Err("Sem ícone"));
                        // Icons may be cached for an hour (3600 s) and launcher images for a day
                        // (86400 s).
                        return new Response { ContentType = "image/png", Body = png, CacheControl = "max-age=3600" };
                    }
                    case "/api/img":
                    {
                        string mime;
                        var img = Launchers.Image(r.Q("id") ?? "", out mime);
                        if (img == null) return Response.Json(404, Err("Sem imagem"));
                        return new Response { ContentType = mime, Body = img, CacheControl = "max-age=86400" };
                    }
                }
                return Response.Json(404, Err("Não encontrado"));
            }

            // Paths outside /api fall through to Static, which applies its own method and path
            // rules.
            return Static(r);
        }

        /// <summary>
        /// Keys are file paths compared without regard to case.
        /// </summary>
        static readonly Dictionary<string, byte[]> icons =
            new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        static byte[] IconCache(string path)
        {
            lock (icons)
            {
                // A null from IconPng is cached as well, so a path with no icon is not converted
                // again.
                byte[] v; if (icons.TryGetValue(path, out v)) return v;
                var png = Launchers.IconPng(path);
                icons[path] = png;
                return png;
            }
        }
    }
}
