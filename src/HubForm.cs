using System;
using System.Drawing;
using System.Windows.Forms;

namespace Garra
{
    /// <summary>
    /// Janela do hub: endereços para o celular, código de pareamento, aparelhos pareados e
    /// atividade; pergunta se um aparelho pode parear; fica na bandeja ao fechar.
    /// </summary>
    internal class HubForm : Form
    {
        readonly Server server;
        bool startHidden, exiting;
        readonly Label info = new Label { Dock = DockStyle.Top, Height = 110, Padding = new Padding(8), Font = new Font(FontFamily.GenericSansSerif, 11f) };
        readonly ListBox devices = new ListBox { Dock = DockStyle.Top, Height = 90 };
        readonly ListBox activity = new ListBox { Dock = DockStyle.Fill };
        readonly NotifyIcon tray = new NotifyIcon { Icon = SystemIcons.Application, Text = "Garra Hub" };
        /// <summary>
        /// This Windows Forms timer ticks on the UI thread, so RefreshDevices can touch the
        /// controls directly.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 3000 };

        public HubForm(Server server, bool startTray)
        {
            this.server = server;
            startHidden = startTray;
            Text = "Garra Hub " + Program.Version;
            Icon = SystemIcons.Application;
            ClientSize = new Size(480, 440);
            StartPosition = FormStartPosition.CenterScreen;

            // Dock: o último adicionado fica no topo
            Controls.Add(activity);
            Controls.Add(new Label { Text = "Atividade", Dock = DockStyle.Top, Height = 22 });
            Controls.Add(devices);
            Controls.Add(new Label { Text = "Aparelhos pareados", Dock = DockStyle.Top, Height = 22 });
            Controls.Add(info);
            info.Text = Info();

            var menu = new ContextMenuStrip();
            menu.Items.Add("Abrir", null, (s, e) => ShowMe());
            menu.Items.Add("Sair", null, (s, e) => Exit());
            tray.ContextMenuStrip = menu;
            tray.DoubleClick += (s, e) => ShowMe();
            tray.Visible = true;

            // eventos do servidor chegam em outras threads
            server.Activity += what => Ui(() => activity.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + what));
            // Ask runs on the UI thread. Its modal MessageBox blocks only the UI loop, not the
            // server thread that raised the event.
            server.PairAsked += p => Ui(() => Ask(p));
            timer.Tick += (s, e) => RefreshDevices();
            timer.Start();
            RefreshDevices();
            CreateHandle();   // BeginInvoke funciona mesmo antes de a janela aparecer (--tray, 2ª abertura)
        }

        string Info()
        {
            if (server.Error != null) return "O servidor não iniciou: " + server.Error;
            var s = "No celular, na mesma rede, abra:\n";
            // One URL per local address, all on the configured port.
            foreach (var ip in Server.LocalIps()) s += "http://" + ip + ":" + Config.Current.Port + "\n";
            return s + "\nCódigo de pareamento: " + Config.Current.Pin;
        }

        void RefreshDevices()
        {
            devices.BeginUpdate();
            devices.Items.Clear();
            // This iterates over a snapshot, because server threads can add devices through
            // Config.AddDevice while it runs.
            foreach (var d in Config.Current.Devices.ToArray())
                devices.Items.Add(d.Name + "  (visto às " + d.LastSeen + ")");
            devices.EndUpdate();
        }

        void Ui(Action a)
        {
            try { BeginInvoke(a); } catch { }   // janela já fechada
        }

        void Ask(Server.PairReq p)
        {
            ShowMe();
            var r = MessageBox.Show(this, p.Device + " (" + p.Ip + ") quer se conectar. Permitir?", "Garra Hub",
                                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // ResolvePair ignores a request that is gone or no longer pending, so a late answer
            // has no effect.
            server.ResolvePair(p.Id, r == DialogResult.Yes);
            RefreshDevices();
        }

        public void ShowMe()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }

        void Exit()
        {
            // The flag is set before Application.Exit so that OnFormClosing lets this close
            // through.
            exiting = true;
            server.Stop();
            tray.Visible = false;
            Application.Exit();
        }

        protected override void SetVisibleCore(bool value)
        {
            // Only the first SetVisibleCore call is suppressed; later Show calls work normally.
            if (startHidden) { startHidden = false; value = false; }   // --tray: só o ícone da bandeja
            base.SetVisibleCore(value);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // fechar a janela só esconde; sair é pelo menu da bandeja
            if (!exiting && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); return; }
            // Closes for any reason other than a user close, such as Windows shutdown or
            // Application.Exit, proceed normally.
            base.OnFormClosing(e);
        }
    }
}
