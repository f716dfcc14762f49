/*
 * Turns JSON request bodies into typed values and builds the dictionaries the routes send back as
 * JSON: a snapshot of PC, audio, media and OBS state, the launcher list, command results, and
 * static files from WwwDir. Replies built here start from Ok() or Err(), so the client reads the
 * "ok" flag and, on failure, the "error" text. Cmd picks an action by the "a" field and calls
 * Audio, SystemCtl or Launchers; success and failure are both sent with HTTP 200, and the body
 * tells them apart. Static maps a URL path to a file under WwwDir and picks the content type from
 * the file extension.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Garra
{
    partial class Server
    {
        // ---------- JSON ----------
        static Dictionary<string, object> ParseBody(string s)
        {
            // An empty or null body is parsed as "{}". A null result and any parse exception both
            // give an empty dictionary, so callers never get null and only see missing keys.
            try { return Js.Deserialize<Dictionary<string, object>>(string.IsNullOrEmpty(s) ? "{}" : s) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }
        static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // A missing key and a JSON null both give null. Numbers and booleans become text in
            // the invariant culture, so 0.5 becomes "0.5" whatever the PC's locale is.
            return d.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
        static float? Num(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            // Accepts a JSON number or a numeric string, so 0.75 and "0.75" both give 0.75f. Text
            // that fails to convert gives null instead of throwing.
            try { return (float)Convert.ToDouble(v, CultureInfo.InvariantCulture); } catch { return null; }
        }
        static bool? Bool(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            // Convert.ToBoolean takes true/false, the strings "true"/"false" in any case, and
            // numbers (nonzero is true). Any other string throws and ends as null.
            try { return Convert.ToBoolean(v); } catch { return null; }
        }

        static Dictionary<string, object> Ok() { return new Dictionary<string, object> { { "ok", true } }; }
        /// <summary>
        /// Error replies keep the same shape as Ok(), with "ok" false plus the message under
        /// "error".
        /// </summary>
        static Dictionary<string, object> Err(string m) { return new Dictionary<string, object> { { "ok", false }, { "error", m } }; }

        /// <summary>
        /// Builds the /api/state reply in one call. Each section is queried live from Audio and
        /// SystemCtl, so each poll reflects the devices and apps present at that moment.
        /// </summary>
        Dictionary<string, object> State()
        {
            var o = Ok();
            o["pc"] = new Dictionary<string, object> { { "name", Environment.MachineName }, { "wake", SystemCtl.WakeInfo() } };
            o["out"] = Audio.DefaultInfo(false);
            o["in"] = Audio.DefaultInfo(true);
            o["outs"] = DevList(Audio.Devices(false));
            o["ins"] = DevList(Audio.Devices(true));
            var apps = new List<object>();
            foreach (var a in Audio.Apps())
                apps.Add(new Dictionary<string, object>
                {
                    { "key", a.Key }, { "name", a.Name }, { "vol", Math.Round(a.Volume, 3) },
                    { "mute", a.Mute }, { "icon", a.HasIcon }
                });
            o["apps"] = apps;
            o["media"] = SystemCtl.NowPlaying();
            o["obs"] = new Dictionary<string, object> { { "running", SystemCtl.ObsRunning() } };
            return o;
        }

        /// <summary>
        /// Reduces each device to id, name and default flag for JSON.
        /// </summary>
        static List<object> DevList(List<AudioDeviceInfo> l)
        {
            var r = new List<object>();
            foreach (var d in l)
                r.Add(new Dictionary<string, object> { { "id", d.Id }, { "name", d.Name }, { "def", d.IsDefault } });
            return r;
        }

        /// <summary>
        /// force goes straight to Launchers.All. "img" is true when either Image or IconPath names
        /// an existing file; the image itself is served by /api/img.
        /// </summary>
        Dictionary<string, object> LaunchersJson(bool force)
        {
            var o = Ok();
            var items = new List<object>();
            foreach (var l in Launchers.All(force))
                items.Add(new Dictionary<string, object>
                {
                    { "id", l.Id }, { "name", l.Name }, { "src", l.Src },
                    { "img", (!string.IsNullOrEmpty(l.Image) && File.Exists(l.Image)) || (!string.IsNullOrEmpty(l.IconPath) && File.Exists(l.IconPath)) }
                });
            o["items"] = items;
            return o;
        }

        /// <summary>
        /// err stays null on success and holds the message on failure; the end of the method wraps
        /// it into Ok or Err.
        /// </summary>
        Response Cmd(Dictionary<string, object> b)
        {
            string a = Str(b, "a");
            string tgt = Str(b, "target");
            string err = null;

            switch (a)
            {
                case "vol":
                case "mute":
                {
                    // Both actions read their value from "v": as a number for "vol" and as a
                    // boolean for "mute". The value the action does not use is passed as null.
                    float? v = a == "vol" ? Num(b, "v") : null;
                    bool? m = a == "mute" ? Bool(b, "v") : null;
                    bool ok;
                    // "out" and "in" address the default output and input. Any other target,
                    // including a missing one, is treated as an application named by "key", and a
                    // missing key is sent as "".
                    if (tgt == "out") ok = Audio.SetDefault(false, v, m);
                    else if (tgt == "in") ok = Audio.SetDefault(true, v, m);
                    else ok = Audio.SetApp(Str(b, "key") ?? "", v, m);
                    if (!ok) err = "O app ou dispositivo não está mais disponível";
                    break;
                }
                case "dev":
                    // A missing id is passed as "" rather than null.
                    if (!Audio.SetDefaultDevice(Str(b, "id") ?? "")) err = "O Windows não aceitou trocar o dispositivo";
                    else Note("Dispositivo de áudio trocado pelo celular");
                    break;
                case "media":
                    if (!SystemCtl.Media(Str(b, "k"))) err = "Comando de mídia desconhecido";
                    break;
                case "sys":
                    // Sys returns null on success and an error message otherwise, and that message
                    // becomes err directly.
                    err = SystemCtl.Sys(Str(b, "k"));
                    if (err == null) Note("Ação do sistema: " + Str(b, "k"));
                    break;
                case "launch":
                {
                    err = Launchers.Launch(Str(b, "id") ?? "");
                    if (err == null) Note("Abrindo atalho pelo celular");
                    break;
                }
                default: err = "Comando desconhecido"; break;
            }
            // Failures still use HTTP 200, so clients must check "ok" in the body.
            return err == null ? Response.Json(200, Ok()) : Response.Json(200, Err(err));
        }

        // ---------- arquivos estáticos ----------
        public string WwwDir;
        /// <summary>
        /// The lookup ignores case, so ".PNG" matches image/png. Extensions not listed fall back to
        /// application/octet-stream below.
        /// </summary>
        static readonly Dictionary<string, string> Mime = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html; charset=utf-8" }, { ".js", "text/javascript; charset=utf-8" },
            { ".css", "text/css; charset=utf-8" }, { ".png", "image/png" }, { ".svg", "image/svg+xml" },
            { ".json", "application/json" }, { ".webmanifest", "application/manifest+json" },
            { ".ico", "image/x-icon" }, { ".txt", "text/plain; charset=utf-8" }
        };

        Response Static(Request r)
        {
            if (r.Method != "GET" && r.Method != "HEAD") return Response.Json(405, Err("Método não suportado"));
            // "/" maps to index.html. Other paths lose their leading slashes and switch to
            // backslashes, so "/css/app.css" becomes "css\app.css". Read has already URL-decoded
            // the path.
            string rel = r.Path == "/" ? "index.html" : r.Path.TrimStart('/').Replace('/', '\\');
            // Any path containing ".." is refused before it is combined with WwwDir.
            if (rel.Contains("..")) return Response.Json(403, Err("Proibido"));
            // GetFullPath resolves segments such as ".", so the file-name check below compares the
            // real name.
            string file = Path.GetFullPath(Path.Combine(WwwDir, rel));
            // connect.html guarda o código de pareamento: só o PC pode ver (nome já normalizado, "./" incluído)
            if (Path.GetFileName(file).Equals("connect.html", StringComparison.OrdinalIgnoreCase) && !FromThisPc(r))
                return Response.Json(403, Err("Só no próprio PC"));

            // The resolved file must lie under the full path of WwwDir and must exist; otherwise
            // the reply is 404.
            if (!file.StartsWith(Path.GetFullPath(WwwDir), StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                return Response.Json(404, Err("Não encontrado"));

            string mime;
            if (!Mime.TryGetValue(Path.GetExtension(file), out mime)) mime = "application/octet-stream";
            // The whole file is read into memory. "no-cache" makes clients revalidate instead of
            // reusing a stored copy.
            return new Response { ContentType = mime, Body = File.ReadAllBytes(file), CacheControl = "no-cache" };
        }
    }
}
