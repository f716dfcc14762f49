/*
 * UI tests for HubForm: each test starts its own Server, opens the window on a separate STA thread
 * with its own message loop, then drives the server over HTTP. Controls are read and clicked
 * through Invoke so every UI access runs on the window's thread. One test checks that the
 * addresses, the PIN and a failed pairing show in the window. The other answers pairing requests
 * through the dialog the window opens and checks what the polling client receives.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static Garra.Tests.Hub;

namespace Garra.Tests
{
    public class HubFormTests
    {
        // the window runs its own message loop, as Program.Main does
        static HubForm Open(Server server)
        {
            HubForm form = null;
            // Shown signals the test thread only once the window is on screen, so Open returns a
            // form whose handle exists and accepts Invoke.
            var ready = new ManualResetEvent(false);
            var t = new Thread(() =>
            {
                form = new HubForm(server, false);
                form.Shown += (s, e) => ready.Set();
                Application.Run(form);
            });
            // WinForms needs an STA thread, and making it a background thread stops a
            // still-running loop from keeping the test process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // The test fails if the window is not shown within 20 seconds.
            Assert.True(ready.WaitOne(20000));
            return form;
        }

        /// <summary>
        /// Runs f on the control's UI thread and returns its result.
        /// </summary>
        static T Ui<T>(Control c, Func<T> f) { return (T)c.Invoke(f); }

        static string Texts(Control c)
        {
            // Gathers the Text of c and of every descendant, plus each ListBox item, one per line,
            // so a single string search covers the whole window.
            return c.Text + "\n" + string.Join("\n", c.Controls.Cast<Control>().Select(x =>
                Texts(x) + (x is ListBox ? string.Join("\n", ((ListBox)x).Items.Cast<object>()) : "")));
        }

        [Fact]
        public void Window_ShowsAddressesCodeAndActivity()
        {
            int port;
            var server = NewServer(out port);
            var form = Open(server);
            try
            {
                // A wrong PIN sent from the phone origin, which the window should report along
                // with the client address.
                Http("POST", "/api/pair", "{\"pin\":\"errado\"}", port: port);
                string text = null;
                Wait(() => (text = Ui(form, () => Texts(form))).Contains("Código incorreto"));
                // The listed addresses use Config.Current.Port, not the port this test's server
                // listens on.
                foreach (var ip in Server.LocalIps()) Assert.Contains("http://" + ip + ":" + Config.Current.Port, text);
                Assert.Contains(Config.Current.Pin, text);
                Assert.Contains("Código incorreto digitado em 127.0.0.1", text);
            }
            finally { server.Stop(); form.Invoke((Action)form.Dispose); }
        }

        [Fact]
        public void ApprovedRequest_ReachesPollingPhone()
        {
            int port;
            var server = NewServer(out port);
            var form = Open(server);
            try
            {
                // the phone asks; the PC answers the question the window puts up
                Func<string, string, string> answer = (device, button) =>
                {
                    // A pairing request stays pending until someone answers it on the PC.
                    var id = (string)Json(Http("POST", "/api/pairreq", "{\"device\":\"" + device + "\"}", port: port).body)["id"];
                    Assert.Equal("pending", Json(Http("GET", "/api/pairreq?id=" + id, port: port).body)["status"]);
                    Form ask = null;
                    // Any open form other than the hub window is taken to be the question dialog.
                    Wait(() => (ask = Ui(form, () => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form))) != null);
                    // Clicks the button with the given caption on the dialog's own thread.
                    ask.Invoke((Action)(() => ask.Controls.OfType<Button>().First(b => b.Text == button).PerformClick()));
                    string status = null;
                    // Polls until the status is no longer pending and returns the raw JSON.
                    Wait(() => !(status = Http("GET", "/api/pairreq?id=" + id, port: port).body).Contains("pending"));
                    return status;
                };
                var ok = Json(answer("Moto G", "Yes"));
                Assert.Equal("ok", ok["status"]);
                // An approved request's token is stored in Config under the requested device name.
                Assert.Equal("Moto G", Config.FindDevice((string)ok["token"]).Name);
                Assert.Equal("denied", Json(answer("Estranho", "No"))["status"]);
            }
            finally { server.Stop(); form.Invoke((Action)form.Dispose); }
        }
    }
}
