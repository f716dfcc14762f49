using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;

namespace Garra
{
    internal static class Program
    {
        public const string Version = "0.9.3";

        [DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();   // janela nítida no Windows 11 com escala 125/150%

        [STAThread]
        static void Main(string[] args)
        {
            bool startTray = Array.IndexOf(args, "--tray") >= 0;

            bool created;
            // Taking initial ownership makes created false in a second copy. That copy signals and
            // exits without running anything else.
            using (var guard = new System.Threading.Mutex(true, "Garra.Hub.Unico", out created))
            using (var showEvent = new System.Threading.EventWaitHandle(false,
                   System.Threading.EventResetMode.AutoReset, "Garra.Hub.Mostrar"))
            {
                if (!created)
                {
                    // já está aberto (com ou sem janela, na bandeja ou não): manda trazer a janela visível
                    showEvent.Set();
                    return;
                }
                // Failures are ignored, so the app still runs where the call is unavailable.
                try { SetProcessDPIAware(); } catch { }   // antes de criar qualquer janela, senão vira "blur" no Windows 11
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) => Log(e.Exception);
                AppDomain.CurrentDomain.UnhandledException += (s, e) => Log(e.ExceptionObject as Exception);

                Config.Load();

                var server = new Server { WwwDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "www") };
                server.Start(Config.Current.Port);

                var hubForm = new HubForm(server, startTray);

                // um programa escutando um evento do Windows para se trazer para frente:
                // é isso que faz a 2ª abertura virar uma janela na frente da outra
                var listener = new System.Threading.Thread(delegate()
                {
                    while (true)
                    {
                        showEvent.WaitOne();
                        // If the form is already disposed, BeginInvoke throws, and the listener
                        // thread stops.
                        try { hubForm.BeginInvoke((Action)delegate { hubForm.ShowMe(); }); } catch { break; }
                    }
                }) { IsBackground = true };
                listener.Start();

                Application.Run(hubForm);
                // This keeps the mutex alive until the message loop ends, so a later copy still
                // sees the first one running.
                GC.KeepAlive(guard);
            }
        }

        public static void Log(Exception e)
        {
            // UnhandledException may carry a non-Exception object, and the cast then yields null.
            if (e == null) return;
            try
            {
                Directory.CreateDirectory(Config.Dir);
                File.AppendAllText(Path.Combine(Config.Dir, "erros.txt"),
                                   DateTime.Now.ToString("s") + "  " + e + Environment.NewLine + Environment.NewLine);
            }
            catch { }
        }
    }
}
