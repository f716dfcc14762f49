using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Garra
{
    internal class AudioDeviceInfo
    {
        public string Id, Name;
        public bool IsDefault;
    }

    internal class AudioApp
    {
        public string Key, Name;
        public float Volume;
        public bool Mute, HasIcon;
    }

    /// <summary>
    /// Mixer do Windows (Core Audio): dispositivos de saída e entrada, volume e mudo do padrão,
    /// volume por app (sessões da saída padrão) e troca do dispositivo padrão.
    /// </summary>
    internal static class Audio
    {
        /// <summary>
        /// Only active endpoints are listed, the property store opens read-only, and COM may
        /// activate the endpoint interfaces in any server context.
        /// </summary>
        const int DEVICE_STATE_ACTIVE = 1, STGM_READ = 0, CLSCTX_ALL = 23;

        static IMMDeviceEnumerator Enumerator() { return (IMMDeviceEnumerator)new MMDeviceEnumerator(); }
        static EDataFlow Flow(bool input) { return input ? EDataFlow.eCapture : EDataFlow.eRender; }
        static float Clamp(float v) { return Math.Max(0f, Math.Min(1f, v)); }

        static IMMDevice Default(bool input)
        {
            IMMDevice d;
            // Returns null when there is no default endpoint for this flow, so every caller checks
            // for null before using it.
            return Enumerator().GetDefaultAudioEndpoint(Flow(input), ERole.eMultimedia, out d) == 0 ? d : null;
        }

        static string Id(IMMDevice d) { string id; d.GetId(out id); return id; }

        static string Name(IMMDevice d)
        {
            IPropertyStore ps;
            PROPVARIANT v;
            var key = Win32.PKEY_Device_FriendlyName;
            // If the property store or the friendly name can't be read, the device id is shown
            // instead of failing.
            if (d.OpenPropertyStore(STGM_READ, out ps) != 0 || ps.GetValue(ref key, out v) != 0) return Id(d);
            // The finally block frees the PROPVARIANT even if the string conversion throws.
            try { return Marshal.PtrToStringUni(v.Pointer); }
            finally { Win32.PropVariantClear(ref v); }
        }

        static T Activate<T>(IMMDevice d)
        {
            var iid = typeof(T).GUID;
            object o;
            // A failed activation throws instead of returning null, so DefaultInfo and SetDefault
            // raise an exception rather than returning null or false.
            Marshal.ThrowExceptionForHR(d.Activate(ref iid, CLSCTX_ALL, IntPtr.Zero, out o));
            return (T)o;
        }

        public static List<AudioDeviceInfo> Devices(bool input)
        {
            var list = new List<AudioDeviceInfo>();
            var def = Default(input);
            // With no default device, defId stays null and no listed device is marked as default.
            string defId = def == null ? null : Id(def);
            IMMDeviceCollection col;
            int n;
            // An enumeration failure gives an empty list, never an exception.
            if (Enumerator().EnumAudioEndpoints(Flow(input), DEVICE_STATE_ACTIVE, out col) != 0 || col.GetCount(out n) != 0)
                return list;
            for (int i = 0; i < n; i++)
            {
                IMMDevice d;
                if (col.Item(i, out d) != 0) continue;
                string id = Id(d);
                list.Add(new AudioDeviceInfo { Id = id, Name = Name(d), IsDefault = id == defId });
            }
            return list;
        }

        public static object DefaultInfo(bool input)
        {
            var d = Default(input);
            if (d == null) return null;
            var ev = Activate<IAudioEndpointVolume>(d);
            float v;
            bool m;
            ev.GetMasterVolumeLevelScalar(out v);
            ev.GetMute(out m);
            // The scalar is in 0..1 and is rounded to three places, so 0.73456 becomes 0.735.
            return new Dictionary<string, object> { { "id", Id(d) }, { "name", Name(d) }, { "vol", Math.Round(v, 3) }, { "mute", m } };
        }

        public static bool SetDefault(bool input, float? v, bool? m)
        {
            var d = Default(input);
            if (d == null) return false;
            var ev = Activate<IAudioEndpointVolume>(d);
            var ctx = Guid.Empty;
            // Out-of-range input is clamped first, so 1.4 becomes 1 and -0.2 becomes 0.
            if (v.HasValue) ev.SetMasterVolumeLevelScalar(Clamp(v.Value), ref ctx);
            if (m.HasValue) ev.SetMute(m.Value, ref ctx);
            return true;
        }

        class Session { public string Key, Name, Path; public ISimpleAudioVolume Volume; }

        // Sessões da saída padrão; a chave do app é o nome do processo (igual entre chamadas).
        static List<Session> Sessions()
        {
            var list = new List<Session>();
            var d = Default(false);
            IAudioSessionEnumerator en;
            int n;
            if (d == null || Activate<IAudioSessionManager2>(d).GetSessionEnumerator(out en) != 0 || en.GetCount(out n) != 0)
                return list;
            for (int i = 0; i < n; i++)
            {
                IAudioSessionControl2 c;
                int pid;
                if (en.GetSession(i, out c) != 0) continue;
                c.GetProcessId(out pid);   // 0 = sons do sistema
                // Sessions with pid 0 keep these system defaults and are never looked up as a
                // process.
                var s = new Session { Key = "sistema", Name = "Sons do sistema", Volume = (ISimpleAudioVolume)c };
                if (pid != 0)
                {
                    try
                    {
                        using (var p = Process.GetProcessById(pid))
                        {
                            // The key is lowercased, so every session of one process shares a
                            // single key.
                            s.Key = p.ProcessName.ToLowerInvariant();
                            s.Name = p.ProcessName;
                            // MainModule can throw for some processes; Path then stays null and
                            // the app reports no icon.
                            try { s.Path = p.MainModule.FileName; } catch { }
                        }
                    }
                    catch { continue; }   // o processo já fechou
                    string dn;
                    // nomes "@arquivo,-id" são recursos do Windows, não nomes para mostrar
                    if (c.GetDisplayName(out dn) == 0 && !string.IsNullOrEmpty(dn) && !dn.StartsWith("@")) s.Name = dn;
                }
                list.Add(s);
            }
            return list;
        }

        public static List<AudioApp> Apps()
        {
            var list = new List<AudioApp>();
            foreach (var s in Sessions())
            {
                // When a process has several sessions, the first one's volume and mute are
                // reported.
                if (list.Exists(a => a.Key == s.Key)) continue;   // um item por app
                float v;
                bool m;
                s.Volume.GetMasterVolume(out v);
                s.Volume.GetMute(out m);
                list.Add(new AudioApp { Key = s.Key, Name = s.Name, Volume = v, Mute = m, HasIcon = s.Path != null });
            }
            return list;
        }

        public static string AppPath(string key)
        {
            var s = Sessions().Find(x => x.Key == key && x.Path != null);
            return s == null ? null : s.Path;
        }

        public static bool SetApp(string key, float? v, bool? m)
        {
            bool found = false;
            var ctx = Guid.Empty;
            foreach (var s in Sessions())
            {
                // Every session with this key is changed, so all sessions of one process move
                // together.
                if (s.Key != key) continue;
                if (v.HasValue) s.Volume.SetMasterVolume(Clamp(v.Value), ref ctx);
                if (m.HasValue) s.Volume.SetMute(m.Value, ref ctx);
                found = true;
            }
            return found;
        }

        public static bool SetDefaultDevice(string id)
        {
            // The id must belong to an active output or input device; unknown ids return false
            // before any default is changed.
            if (!Devices(false).Exists(d => d.Id == id) && !Devices(true).Exists(d => d.Id == id)) return false;
            var pc = (IPolicyConfig)new PolicyConfigClient();
            // All three roles are set; a failure stops the loop, and roles set before it stay
            // switched.
            foreach (ERole role in new[] { ERole.eConsole, ERole.eMultimedia, ERole.eCommunications })
                if (pc.SetDefaultEndpoint(id, role) != 0) return false;
            return true;
        }
    }
}
