using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;
using static Garra.Tests.Hub;

namespace Garra.Tests
{
    public class ControlTests
    {
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }
        static IEnumerable<Dictionary<string, object>> L(object o) { return ((IEnumerable)o).Cast<Dictionary<string, object>>(); }

        [Fact]
        public void VolumeAndMute_OfDefaultsAndApps()
        {
            Assert.Equal(true, Cmd("{\"a\":\"vol\",\"target\":\"out\",\"v\":0.3}")["ok"]);
            Assert.Equal(true, Cmd("{\"a\":\"mute\",\"target\":\"in\",\"v\":true}")["ok"]);
            var app = L(Get("/api/state")["apps"]).First();
            Assert.Equal(true, Cmd("{\"a\":\"vol\",\"target\":\"app\",\"key\":\"" + app["key"] + "\",\"v\":1.7}")["ok"]);

            var s = Get("/api/state");
            Assert.Equal(0.3, Convert.ToDouble(D(s["out"])["vol"]), 3);
            Assert.Equal(true, D(s["in"])["mute"]);
            Assert.Equal(1.0, Convert.ToDouble(L(s["apps"]).First()["vol"]), 3);   // kept within 0..1
            Assert.Equal("O app ou dispositivo não está mais disponível",
                         Cmd("{\"a\":\"vol\",\"target\":\"app\",\"key\":\"nenhum\",\"v\":0.5}")["error"]);
        }

        [Fact]
        public void AppIcon_IsPng()
        {
            var key = (string)L(Get("/api/state")["apps"]).First(a => (bool)a["icon"])["key"];
            var r = Http("GET", "/api/icon?key=" + key + "&t=" + Token);
            Assert.Equal(200, r.status);
            Assert.Contains("IHDR", r.body);
        }

        [Fact]
        public void DefaultDevice_Switches()
        {
            var outs = L(Get("/api/state")["outs"]).ToList();
            var other = outs.First(d => !(bool)d["def"]);
            Assert.Equal(true, Cmd("{\"a\":\"dev\",\"id\":\"" + other["id"] + "\"}")["ok"]);
            var s = Get("/api/state");
            Assert.Equal(other["id"], D(s["out"])["id"]);
            Assert.Equal(new[] { other["id"] }, L(s["outs"]).Where(d => (bool)d["def"]).Select(d => d["id"]));
            Assert.Equal(false, Cmd("{\"a\":\"dev\",\"id\":\"nenhum\"}")["ok"]);
        }

        [Fact]
        public void MediaAndSystemActions()
        {
            string seen = null;
            Action<string> note = a => seen = a;
            Hub.Server.Activity += note;
            try
            {
                Assert.Equal(true, Cmd("{\"a\":\"media\",\"k\":\"next\"}")["ok"]);
                Assert.Equal("Comando de mídia desconhecido", Cmd("{\"a\":\"media\",\"k\":\"xyz\"}")["error"]);
                Assert.Equal(true, Cmd("{\"a\":\"sys\",\"k\":\"lock\"}")["ok"]);
                Assert.Equal("Ação do sistema: lock", seen);
                Assert.Equal(false, Cmd("{\"a\":\"sys\",\"k\":\"xyz\"}")["ok"]);
                Assert.Equal("Comando desconhecido", Cmd("{\"a\":\"nada\"}")["error"]);
            }
            finally { Hub.Server.Activity -= note; }
        }

        [Fact]
        public void Obs_SharedOnlyWhenSettingIsOn()
        {
            var dir = Path.Combine(Hub.Home, "obs-studio", "plugin_config", "obs-websocket");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "config.json"), "{\"server_enabled\":true,\"server_port\":4455,\"auth_required\":true,\"server_password\":\"abc\"}");
            try
            {
                Config.Current.ShareObs = false;
                Assert.False(Get("/api/obs").ContainsKey("server_password"));
                Config.Current.ShareObs = true;
                var o = Get("/api/obs");
                Assert.Equal(4455, o["server_port"]);
                Assert.Equal("abc", o["server_password"]);
            }
            finally { Config.Current.ShareObs = false; }
        }

        [Fact]
        public void OwnShortcut_ListedAndLaunched()
        {
            var mark = Path.Combine(Hub.Home, "abriu");
            Config.Current.Shortcuts.Add(new Shortcut { Id = "t", Name = "Teste", Path = "/bin/touch", Args = mark });
            try
            {
                var items = L(Get("/api/launchers?force=1")["items"]);
                Assert.Contains(items, l => (string)l["id"] == "c:t" && (string)l["src"] == "custom");
                Assert.Equal(true, Cmd("{\"a\":\"launch\",\"id\":\"c:t\"}")["ok"]);
                Wait(() => File.Exists(mark));
                Assert.True(File.Exists(mark));
                Assert.Equal("Atalho não encontrado", Cmd("{\"a\":\"launch\",\"id\":\"c:nada\"}")["error"]);
            }
            finally { Config.Current.Shortcuts.Clear(); Launchers.Invalidate(); }
        }
    }
}
