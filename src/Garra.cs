/*
 * Builds one list of installed games from what the Steam and Epic launchers leave on disk, adds
 * the user's configured shortcuts, and keeps the result for 60 seconds. All merges the three
 * sources into a name-sorted list, and Find, Launch and Image each read through All(false), so
 * they share that cached list. Steam takes its root from the registry, collects extra library
 * folders from libraryfolders.vdf and pulls appid and name out of appmanifest files with regexes,
 * while Epic deserializes the JSON .item manifests. Each id carries its source prefix, "s:", "e:"
 * or "c:", so ids from different sources cannot collide. Launcher, Request and Response are plain
 * data holders, and Response.Json serializes through Server.Js.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace Garra
{
    /// <summary>
    /// Descobre os jogos da Steam e da Epic que o usuário tem instalados, lendo os
    /// arquivos que os próprios launchers gravam (libraryfolders.vdf / manifestos .item).
    /// Não faz nenhuma chamada de rede. Inclui os atalhos do usuário.
    /// </summary>
    internal static class Launchers
    {
        /// <summary>
        /// Case-insensitive filter applied to both Steam and Epic names, so any title containing
        /// one of these words is dropped; for example "Proton Experimental" or a game's
        /// "Soundtrack" entry never shows up.
        /// </summary>
        static readonly Regex Skip = new Regex(
            @"Redistributable|Steam Linux Runtime|Proton|Steamworks|SteamVR Performance|Soundtrack|Dedicated Server|SDK",
            RegexOptions.IgnoreCase);

        /// <summary>
        /// Shared by every caller and only touched under the lock on typeof(Launchers); null means
        /// the next All call must rebuild.
        /// </summary>
        static List<Launcher> cache;
        static DateTime cacheAt = DateTime.MinValue;

        public static List<Launcher> All(bool force)
        {
            lock (typeof(Launchers))
            {
                // Within 60 seconds the same list instance is handed to every caller, so callers
                // must not modify it; built at 10:00:00, a call at 10:00:59 reuses it and one at
                // 10:01:00 rebuilds.
                if (!force && cache != null && (DateTime.Now - cacheAt).TotalSeconds < 60) return cache;

                var list = new List<Launcher>();
                // Each source fails on its own, so a broken Steam install still leaves the Epic
                // games and shortcuts in the list.
                try { list.AddRange(Steam()); } catch { }
                try { list.AddRange(Epic()); } catch { }
                // A shortcut uses its path as both Target and IconPath, so Image falls back to
                // that file's icon.
                foreach (var s in Config.Current.Shortcuts)
                    list.Add(new Launcher
                    {
                        Id = "c:" + s.Id, Name = s.Name, Src = "custom",
                        Target = s.Path, Args = s.Args, IconPath = s.Path
                    });

                list.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
                cache = list;
                cacheAt = DateTime.Now;
                return list;
            }
        }

        /// <summary>
        /// Does not rebuild here; it only forces the next All(false) call to rescan the disk.
        /// </summary>
        public static void Invalidate() { lock (typeof(Launchers)) cache = null; }

        public static Launcher Find(string id)
        {
            // Linear scan with exact, case-sensitive id matching; it can trigger a full rescan
            // when the cache has expired.
            foreach (Launcher l in All(false)) if (l.Id == id) return l;
            return null;
        }

        /// <summary>
        /// Returns null on success, otherwise a message for the caller to show: a fixed text for an
        /// unknown id, or the exception message.
        /// </summary>
        public static string Launch(string id)
        {
            Launcher l = Find(id);
            if (l == null) return "Atalho não encontrado";
            try
            {
                var si = new System.Diagnostics.ProcessStartInfo(l.Target) { UseShellExecute = true };
                if (!string.IsNullOrEmpty(l.Args)) si.Arguments = l.Args;
                // Programas da lista local: roda a partir da pasta deles. Muitos
                // buscam a própria DLL/dados pelo caminho relativo, como um .exe solto.
                if (l.Src == "custom" && File.Exists(l.Target))
                    si.WorkingDirectory = Path.GetDirectoryName(l.Target);
                // Only the Process handle is released; the started program keeps running and
                // nothing waits for it.
                using (System.Diagnostics.Process.Start(si)) { }
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// contentType is png unless a cover file exists; any extension other than .png is reported
        /// as jpeg. Returns null when neither a cover nor an icon is available.
        /// </summary>
        public static byte[] Image(string id, out string contentType)
        {
            contentType = "image/png";
            Launcher l = Find(id);
            if (l == null) return null;
            if (!string.IsNullOrEmpty(l.Image) && File.Exists(l.Image))
            {
                contentType = l.Image.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg";
                return File.ReadAllBytes(l.Image);
            }
            // fallback: ícone do executável
            if (!string.IsNullOrEmpty(l.IconPath)) return IconPng(l.IconPath);
            return null;
        }

        public static byte[] IconPng(string path)
        {
            try
            {
                // Any failure, from a missing file to an unreadable icon, returns null instead of
                // throwing.
                if (!File.Exists(path)) return null;
                using (var ico = System.Drawing.Icon.ExtractAssociatedIcon(path))
                using (var bmp = ico.ToBitmap())
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// The registry stores SteamPath with forward slashes, hence the conversion; without it,
        /// the default Program Files (x86)\Steam is used only if that folder exists, and null means
        /// Steam is skipped.
        /// </summary>
        static string SteamPath()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
                    if (k != null)
                    {
                        var v = k.GetValue("SteamPath") as string;
                        if (!string.IsNullOrEmpty(v)) return v.Replace('/', '\\');
                    }
            }
            catch { }
            string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            return Directory.Exists(def) ? def : null;
        }

        static IEnumerable<Launcher> Steam()
        {
            var result = new List<Launcher>();
            string root = SteamPath();
            if (root == null) return result;

            // The Steam root is always scanned first, even when the vdf is missing.
            var libs = new List<string> { root };
            string vdf = Path.Combine(root, @"steamapps\libraryfolders.vdf");
            if (File.Exists(vdf))
            {
                // Each "path" value in the vdf is taken, and its doubled backslashes are
                // unescaped, so "D:\\SteamLibrary" becomes D:\SteamLibrary.
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                {
                    string p = m.Groups[1].Value.Replace(@"\\", @"\");
                    // Comparison ignores case and a trailing backslash, so the root listed again
                    // in the vdf is not added twice.
                    if (!libs.Exists(x => string.Equals(x.TrimEnd('\\'), p.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)))
                        libs.Add(p);
                }
            }

            // A game found in two libraries is listed once, from the first library scanned.
            var seen = new HashSet<string>();
            string cacheDir = Path.Combine(root, @"appcache\librarycache");   // capas extraídas do cliente
            foreach (string lib in libs)
            {
                string apps = Path.Combine(lib, "steamapps");
                if (!Directory.Exists(apps)) continue;
                foreach (string acf in Directory.GetFiles(apps, "appmanifest_*.acf"))
                {
                    try
                    {
                        string t = File.ReadAllText(acf);
                        Match id = Regex.Match(t, "\"appid\"\\s+\"(\\d+)\"");
                        Match nm = Regex.Match(t, "\"name\"\\s+\"([^\"]+)\"");
                        // Manifests without both appid and name are skipped; unreadable ones are
                        // dropped by the catch below.
                        if (!id.Success || !nm.Success) continue;
                        string appid = id.Groups[1].Value;
                        string name = nm.Groups[1].Value;
                        if (Skip.IsMatch(name) || !seen.Add(appid)) continue;
                        result.Add(new Launcher
                        {
                            Id = "s:" + appid,
                            Name = name,
                            Src = "steam",
                            Target = "steam://rungameid/" + appid,
                            Image = SteamImage(cacheDir, appid)
                        });
                    }
                    catch { }
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the first existing file: the flat names in the cache root in the order given,
        /// then the named files anywhere under the appid subfolder, then any .jpg there; null if
        /// nothing matches.
        /// </summary>
        static string SteamImage(string cacheDir, string appid)
        {
            if (!Directory.Exists(cacheDir)) return null;
            // 1) nomes conhecidos na raiz do cache
            string[] nomes = { appid + "_header.jpg", appid + "_library_hero.jpg", appid + "_library_600x900.jpg" };
            foreach (string n in nomes)
            {
                string p = Path.Combine(cacheDir, n);
                if (File.Exists(p)) return p;
            }
            // 2) cache organizado em subpastas por appid
            string dir = Path.Combine(cacheDir, appid);
            if (Directory.Exists(dir))
            {
                try
                {
                    string[] nomesSubpasta = { "header.jpg", "library_header.jpg", "library_hero.jpg", "library_600x900.jpg" };
                    foreach (string nome in nomesSubpasta)
                    {
                        // Searches all nested folders and takes whatever the file system returns
                        // first.
                        string[] found = Directory.GetFiles(dir, nome, SearchOption.AllDirectories);
                        if (found.Length > 0) return found[0];
                    }
                    string[] qualquer = Directory.GetFiles(dir, "*.jpg", SearchOption.AllDirectories);
                    if (qualquer.Length > 0) return qualquer[0];
                }
                catch { }
            }
            return null;
        }

        static IEnumerable<Launcher> Epic()
        {
            var result = new List<Launcher>();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                      @"Epic\EpicGamesLauncher\Data\Manifests");
            if (!Directory.Exists(dir)) return result;

            var js = new JavaScriptSerializer();
            foreach (string item in Directory.GetFiles(dir, "*.item"))
            {
                try
                {
                    var d = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(item));
                    object inc;
                    // Manifests flagged as incomplete installs are left out.
                    if (d.TryGetValue("bIsIncompleteInstall", out inc) && Convert.ToBoolean(inc)) continue;   // instalação pela metade
                    string name = d.ContainsKey("DisplayName") ? Convert.ToString(d["DisplayName"]) : null;
                    string appName = d.ContainsKey("AppName") ? Convert.ToString(d["AppName"]) : null;
                    string ns = d.ContainsKey("CatalogNamespace") ? Convert.ToString(d["CatalogNamespace"]) : "";
                    string cat = d.ContainsKey("CatalogItemId") ? Convert.ToString(d["CatalogItemId"]) : "";
                    // Both DisplayName and AppName are required because AppName forms the id and
                    // the launch URI.
                    if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(appName) || Skip.IsMatch(name)) continue;

                    string exe = null;
                    // The executable path is kept only for its icon; launching goes through the
                    // Epic URI.
                    if (d.ContainsKey("InstallLocation") && d.ContainsKey("LaunchExecutable"))
                        exe = Path.Combine(Convert.ToString(d["InstallLocation"]), Convert.ToString(d["LaunchExecutable"]));

                    result.Add(new Launcher
                    {
                        Id = "e:" + appName,
                        Name = name,
                        Src = "epic",
                        Target = "com.epicgames.launcher://apps/" + Uri.EscapeDataString(ns) + "%3A" +
                                 Uri.EscapeDataString(cat) + "%3A" + Uri.EscapeDataString(appName) + "?action=launch&silent=true",
                        IconPath = exe
                    });
                }
                catch { }
            }
            return result;
        }
    }

    internal class Launcher
    {
        /// <summary>
        /// Target is what Launch hands to the shell; Image is a cover file and IconPath is an
        /// executable to pull an icon from.
        /// </summary>
        public string Id, Name, Src, Target, Args, IconPath, Image;
    }

    // ================= servidor HTTP minimalista (localhost, sem dependências) =================

    internal class Request
    {
        public string Method, Path;
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Body = "";
        public System.Net.IPAddress Remote;
        public bool IsLocal { get { return System.Net.IPAddress.IsLoopback(Remote); } }   // vindo da própria máquina
        /// <summary>
        /// Returns null for a missing key, so an absent parameter and a present one are told apart.
        /// </summary>
        public string Q(string k) { string v; return Query.TryGetValue(k, out v) ? v : null; }
    }

    internal class Response
    {
        /// <summary>
        /// Defaults describe an empty JSON 200 reply that clients must not cache.
        /// </summary>
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public byte[] Body = new byte[0];
        public string CacheControl = "no-store";

        public static Response Json(int status, object o)
        {
            // Body is the UTF-8 bytes of the serialized object; headers keep their defaults.
            return new Response { Status = status, Body = System.Text.Encoding.UTF8.GetBytes(Server.Js.Serialize(o)) };
        }
    }

}
