using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace Garra
{
    /// <summary>
    /// Configurações do hub em config.json (pasta do usuário + "Garra"): porta, código de
    /// pareamento, OBS, atalhos próprios e aparelhos pareados.
    /// </summary>
    internal class Config
    {
        public int Port = 8777;
        public string Pin;
        public bool ShareObs;
        public List<Shortcut> Shortcuts = new List<Shortcut>();
        public List<Device> Devices = new List<Device>();

        public static string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Garra");
        public static Config Current;
        static readonly object sync = new object();

        static string FilePath { get { return Path.Combine(Dir, "config.json"); } }

        public static void Load()
        {
            lock (sync)
            {
                if (File.Exists(FilePath))
                {
                    // Fields missing from the file keep their initializer values, for example Port
                    // 8777.
                    Current = Server.Js.Deserialize<Config>(File.ReadAllText(FilePath));
                    return;
                }
                // primeira vez: código aleatório de 6 dígitos
                Current = new Config { Pin = (BitConverter.ToUInt32(Random(4), 0) % 1000000).ToString("D6") };
                // Save takes the same lock again; Monitor locks are reentrant, so this does not
                // deadlock.
                Save();
            }
        }

        static void Save()
        {
            lock (sync)
            {
                Directory.CreateDirectory(Dir);
                File.WriteAllText(FilePath, Server.Js.Serialize(Current));
            }
        }

        static byte[] Random(int n)
        {
            var b = new byte[n];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            return b;
        }

        public static string NewToken()
        {
            // 16 random bytes become 32 lowercase hex characters.
            return BitConverter.ToString(Random(16)).Replace("-", "").ToLowerInvariant();
        }

        public static Device AddDevice(string name)
        {
            lock (sync)
            {
                // An empty name becomes "Celular". LastSeen holds only the time of day.
                var d = new Device { Name = string.IsNullOrEmpty(name) ? "Celular" : name, Token = NewToken(),
                                     LastSeen = DateTime.Now.ToString("HH:mm:ss") };
                Current.Devices.Add(d);
                Save();
                return d;
            }
        }

        public static Device FindDevice(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            // An empty or null token never matches, because of the early return above.
            lock (sync) return Current.Devices.Find(d => d.Token == token);
        }
    }

    internal class Device
    {
        public string Name, Token, LastSeen;
    }

    internal class Shortcut
    {
        public string Id, Name, Path, Args;
    }
}
