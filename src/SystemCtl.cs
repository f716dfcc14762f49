/*
 * Turns short command words from the phone into Windows actions (media key presses, lock, sleep,
 * shutdown, restart) and gathers status data: the track a known player shows, OBS state and
 * settings, and this PC's MAC for wake-on-LAN. The methods are independent static calls whose only
 * shared state is the read-only Players table. Media reports unknown keys as false, while Sys
 * returns null on success or a message to send back. ObsInfo and WakeInfo rely on Server for JSON
 * parsing and the local IP list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;

namespace Garra
{
    /// <summary>
    /// Teclas de mídia, ações do sistema (bloquear, suspender, desligar, reiniciar), o que está
    /// tocando, OBS e os dados de wake-on-LAN deste PC.
    /// </summary>
    internal static class SystemCtl
    {
        public static bool Media(string k)
        {
            byte vk;
            switch (k)
            {
                case "play": vk = 0xB3; break;   // VK_MEDIA_PLAY_PAUSE
                case "next": vk = 0xB0; break;   // VK_MEDIA_NEXT_TRACK
                case "prev": vk = 0xB1; break;   // VK_MEDIA_PREV_TRACK
                case "stop": vk = 0xB2; break;   // VK_MEDIA_STOP
                default: return false;
            }
            // A key-down and a key-up are both sent; without the release, Windows would treat the
            // media key as still held.
            Win32.keybd_event(vk, 0, 0, UIntPtr.Zero);
            Win32.keybd_event(vk, 0, Win32.KEYEVENTF_KEYUP, UIntPtr.Zero);
            return true;
        }

        /// <summary>null quando feito; senão a mensagem para o celular.</summary>
        public static string Sys(string k)
        {
            bool ok;
            switch (k)
            {
                case "lock": ok = Win32.LockWorkStation(); break;
                // The first argument false asks for sleep rather than hibernation.
                case "sleep": ok = Win32.SetSuspendState(false, false, false); break;
                case "shutdown": ok = Exit(Win32.EWX_SHUTDOWN | Win32.EWX_POWEROFF); break;
                case "restart": ok = Exit(Win32.EWX_REBOOT); break;
                default: return "Ação do sistema desconhecida";
            }
            // ok is false whenever the Win32 call reports failure, so the phone gets a generic
            // refusal message.
            return ok ? null : "O Windows não aceitou a ação";
        }

        // desligar e reiniciar pedem o privilégio de desligamento no token do processo
        static bool Exit(uint flags)
        {
            IntPtr token;
            // Failures while opening the token or enabling the privilege are ignored; only
            // ExitWindowsEx's result decides what Sys reports.
            if (Win32.OpenProcessToken(Process.GetCurrentProcess().Handle, Win32.TOKEN_ADJUST_PRIVILEGES | Win32.TOKEN_QUERY, out token))
            {
                // One privilege entry, marked enabled; its LUID is filled in by the lookup below.
                var tp = new TOKEN_PRIVILEGES { Count = 1, Attributes = Win32.SE_PRIVILEGE_ENABLED };
                if (Win32.LookupPrivilegeValue(null, "SeShutdownPrivilege", out tp.Luid))
                    Win32.AdjustTokenPrivileges(token, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
                Win32.CloseHandle(token);
            }
            // EWX_FORCEIFHUNG is added to every request so hung applications don't block the
            // shutdown or restart.
            return Win32.ExitWindowsEx(flags | Win32.EWX_FORCEIFHUNG, 0);
        }

        // processo → nome do player; parado, o título da janela é só o nome do player
        static readonly string[,] Players =
        {
            { "Spotify", "Spotify" }, { "vlc", "VLC" }, { "foobar2000", "foobar2000" },
            { "AIMP", "AIMP" }, { "MusicBee", "MusicBee" }, { "wmplayer", "Windows Media Player" }
        };

        public static object NowPlaying()
        {
            // Rows are tried in table order, so the first match wins: with Spotify and VLC both
            // showing tracks, Spotify is reported.
            for (int i = 0; i < Players.GetLength(0); i++)
                foreach (var p in Process.GetProcessesByName(Players[i, 0]))
                    using (p)
                    {
                        string t;
                        // Reading the title can throw, for example if the process has exited, and
                        // that process is then skipped.
                        try { t = p.MainWindowTitle; } catch { continue; }
                        // An empty title means no main window, and a title starting with the
                        // player name, such as plain "Spotify", means nothing is playing.
                        if (string.IsNullOrEmpty(t) || t.StartsWith(Players[i, 1])) continue;
                        return new Dictionary<string, object> { { "app", Players[i, 1] }, { "title", t } };
                    }
            return null;
        }

        public static bool ObsRunning()
        {
            foreach (var n in new[] { "obs64", "obs32", "obs" })
            {
                var ps = Process.GetProcessesByName(n);
                // Only whether any process exists matters, so each one is disposed before the
                // count is checked.
                foreach (var p in ps) p.Dispose();
                if (ps.Length > 0) return true;
            }
            return false;
        }

        /// <summary>Os dados do obs-websocket só vão para o celular com ShareObs ligado.</summary>
        public static Dictionary<string, object> ObsInfo(bool share)
        {
            var o = new Dictionary<string, object> { { "ok", true }, { "running", ObsRunning() }, { "shared", share } };
            // Without sharing, only the running flag is returned and the config file is never
            // read.
            if (!share) return o;
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       "obs-studio", "plugin_config", "obs-websocket", "config.json");
            try
            {
                var c = Server.Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                // Only these four settings are copied; keys missing from the file are simply left
                // out of the result.
                foreach (var k in new[] { "server_enabled", "server_port", "auth_required", "server_password" })
                {
                    object v;
                    if (c.TryGetValue(k, out v)) o[k] = v;
                }
            }
            catch { }   // OBS nunca aberto ou sem o obs-websocket
            return o;
        }

        /// <summary>MAC da placa de rede do primeiro IP de LocalIps(), para ligar o PC pela rede.</summary>
        public static object WakeInfo()
        {
            var ips = Server.LocalIps();
            if (ips.Count == 0) return null;
            try
            {
                // Adapters are matched by the string form of their addresses, and the dashed MAC
                // string, such as 0A-1B-2C-3D-4E-5F, becomes 0A:1B:2C:3D:4E:5F.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                    foreach (var a in nic.GetIPProperties().UnicastAddresses)
                        if (a.Address.ToString() == ips[0])
                            return new Dictionary<string, object>
                            {
                                { "mac", BitConverter.ToString(nic.GetPhysicalAddress().GetAddressBytes()).Replace('-', ':') },
                                { "ip", ips[0] }
                            };
            }
            catch { }
            // null means no local IP, no adapter holding ips[0], or an error while enumerating
            // adapters.
            return null;
        }
    }
}
