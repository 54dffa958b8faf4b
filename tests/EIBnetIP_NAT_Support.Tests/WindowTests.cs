/*
 * Drives the main window through its own controls and checks the device list it loads, edits,
 * saves and starts relaying to. Each test gets a fresh form and its own temporary working
 * directory from the constructor. Dispose closes the form, restores the old directory and deletes
 * the temporary one. Show writes the list file in the format List builds, then shows the form.
 * OnNextModal and OnNextMessage must be armed before the click that opens a dialog, because that
 * click blocks until the dialog closes. Whether loopback port 3671 can be bound tells whether the
 * relay is listening.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace EIBnetIP_NAT_Support.Tests
{
    /// <summary>
    /// The window's jobs, driven through its own controls under Xvfb; each test works in a
    /// temporary working directory of its own, where the window keeps ListEntries.ens.
    /// </summary>
    public class WindowTests : IDisposable
    {
        /// <summary>
        /// Saved so Dispose can restore it, since the working directory belongs to the whole
        /// process.
        /// </summary>
        private readonly string m_OldDir = Environment.CurrentDirectory;
        private readonly string m_Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Built before the constructor body changes directory; the tests write the list file
        /// before showing the form.
        /// </summary>
        private readonly EIBnetIP_NAT_Support_Form m_Form = new EIBnetIP_NAT_Support_Form();

        public WindowTests()
        {
            Directory.CreateDirectory(m_Dir);
            Environment.CurrentDirectory = m_Dir;
        }

        public void Dispose()
        {
            m_Form.Dispose();
            Environment.CurrentDirectory = m_OldDir;
            // Deleted recursively, including any ListEntries.ens the form saved on close.
            Directory.Delete(m_Dir, true);
        }

        /// <summary>
        /// Writes an int count of pairs, then each host as a length-prefixed BinaryWriter string
        /// and its port as an int; for ("a", 1) that is count 1, "a", then 1. An odd number of
        /// arguments throws on the missing last port.
        /// </summary>
        private static byte[] List(params object[] hostsAndPorts)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(hostsAndPorts.Length / 2);
            for (int i = 0; i < hostsAndPorts.Length; i += 2)
            {
                w.Write((string)hostsAndPorts[i]);
                w.Write((int)hostsAndPorts[i + 1]);
            }
            return ms.ToArray();
        }

        private void Show(params object[] hostsAndPorts)
        {
            File.WriteAllBytes("ListEntries.ens", List(hostsAndPorts));
            m_Form.Show();
        }

        private T Get<T>(string name) where T : Control
        {
            return Get<T>(m_Form, name);
        }

        private static T Get<T>(Form f, string name) where T : Control
        {
            // Looks up a direct child by name; a missing name gives null, and a control of another
            // type throws on the cast.
            return (T)f.Controls[name];
        }

        private string[] Items()
        {
            // Returns each item's text as the list shows it, as "host : port".
            ListBox lsb = Get<ListBox>("LSB_TunDevs");
            string[] items = new string[lsb.Items.Count];
            for (int i = 0; i < items.Length; i++)
            {
                items[i] = lsb.Items[i].ToString();
            }
            return items;
        }

        /// <summary>
        /// Answers the modal form of the given class that the next click opens, from a timer on
        /// this thread, once it is active (NewTunDev loads its entry on activation); after five
        /// seconds, whether or not.
        /// </summary>
        private static void OnNextModal(string className, Action<Form> answer)
        {
            // A Windows Forms timer, so Tick runs on this thread inside the message loop of the
            // modal dialog.
            Timer t = new Timer();
            int ticks = 0;
            int active = 0;
            t.Interval = 100;
            t.Tick += delegate
            {
                // The newest open form is taken to be the modal one. Nothing counts until it has
                // the wanted class; after that, ticks counts every tick not yet answered. If the
                // form is active on its first such tick, active becomes 1 and the answer comes one
                // tick later at active 2. Otherwise the answer comes when ticks passes 50, after
                // about five seconds at 100 ms.
                Form f = Application.OpenForms[Application.OpenForms.Count - 1];
                // Mono tells that a form is active before it raises Activated, so one tick more is
                // waited for.
                if (f.GetType().Name == className && ((f == Form.ActiveForm && ++active > 1) || ++ticks > 50))
                {
                    // Disposed before answering, so no further tick fires while the answer runs
                    // and perhaps opens another modal.
                    t.Dispose();
                    answer(f);
                }
            };
            t.Start();
        }

        /// <summary>
        /// Answers the next message box with OK and returns a holder for its text, which under Mono
        /// only a private field keeps, and for a note if the box ran off this thread.
        /// </summary>
        private static string[] OnNextMessage()
        {
            // Filled only by the answer, so both entries stay null if no box appeared.
            string[] text = new string[2];
            OnNextModal("MessageBoxForm", delegate (Form f)
            {
                // Read by reflection, which ties this helper to Mono's message box form.
                text[0] = (string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
                text[1] = f.InvokeRequired ? "shown off the window's thread" : null;
                ((Button)f.Controls[0]).PerformClick();
            });
            return text;
        }

        [Fact]
        public void LoadsTheListAndSavesItOnClose()
        {
            Show("knx-gw.example", 3671, "127.0.0.1", 3700);
            // The title must begin with the program name and a version.
            Assert.StartsWith("EIBnetIP_NAT_Support (v", m_Form.Text);
            Assert.Equal(new[] { "knx-gw.example : 3671", "127.0.0.1 : 3700" }, Items());

            // Closing saves the list, and the bytes must match exactly what List writes for the
            // same entries.
            m_Form.Close();
            Assert.Equal(List("knx-gw.example", 3671, "127.0.0.1", 3700), File.ReadAllBytes("ListEntries.ens"));
        }

        [Fact]
        public void DamagedListShowsItsErrorAndKeepsWhatWasRead()
        {
            byte[] list = List("knx-gw.example", 3671, "127.0.0.1", 3700);
            // BinaryWriter writes the count little-endian, so this byte changes the count from 2
            // to 3 while only two entries follow. Reading runs off the end, and the two entries
            // read before that must stay listed.
            list[0] = 3;
            File.WriteAllBytes("ListEntries.ens", list);
            // Armed before Show, because the message box appears while the form loads the list.
            string[] message = OnNextMessage();
            m_Form.Show();

            Assert.NotNull(message[0]);
            Assert.Equal(new[] { "knx-gw.example : 3671", "127.0.0.1 : 3700" }, Items());
        }

        [Fact]
        public void NewAddsTheEntryRefusesABadPortAndCancelAddsNothing()
        {
            Show();
            OnNextModal("NewTunDev", delegate (Form d)
            {
                Get<TextBox>(d, "EDT_DnsOrIPAddress").Text = "knx-gw.example";
                // Unchecked so the typed port is used instead of the standard one.
                Get<CheckBox>(d, "CHB_StandardPort").Checked = false;
                Get<TextBox>(d, "EDT_Port").Text = "3700";
                Get<Button>(d, "BTN_OK").PerformClick();
            });
            Get<Button>("BTN_New").PerformClick();
            Assert.Equal(new[] { "knx-gw.example : 3700" }, Items());

            string[] message = null;
            bool stayedOpen = false;
            OnNextModal("NewTunDev", delegate (Form d)
            {
                Get<CheckBox>(d, "CHB_StandardPort").Checked = false;
                // A port above 65535 must be refused with a message, leaving the dialog open.
                Get<TextBox>(d, "EDT_Port").Text = "70000";
                // Armed inside the dialog's answer, because the message box opens on top of the
                // dialog during the OK click.
                message = OnNextMessage();
                Get<Button>(d, "BTN_OK").PerformClick();
                // Read after OK returns and before Cancel, so it shows whether the refusal kept
                // the dialog open.
                stayedOpen = d.Visible;
                Get<Button>(d, "BTN_Cancel").PerformClick();
            });
            Get<Button>("BTN_New").PerformClick();
            Assert.Equal("Error in Dns-Name, IP-Address or Port!", message[0]);
            Assert.True(stayedOpen);
            Assert.Equal(new[] { "knx-gw.example : 3700" }, Items());
        }

        [Fact]
        public void DoubleClickEditsTheEntryInItsPlace()
        {
            Show("knx-gw.example", 3671, "127.0.0.1", 3700);
            ListBox lsb = Get<ListBox>("LSB_TunDevs");
            lsb.SelectedIndex = 1;
            string shown = null;
            OnNextModal("NewTunDev", delegate (Form d)
            {
                shown = Get<TextBox>(d, "EDT_DnsOrIPAddress").Text + " : " + Get<TextBox>(d, "EDT_Port").Text;
                Get<TextBox>(d, "EDT_DnsOrIPAddress").Text = "localhost";
                Get<Button>(d, "BTN_OK").PerformClick();
            });
            // Raises the double click by calling the protected OnDoubleClick through reflection.
            typeof(Control).GetMethod("OnDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lsb, new object[] { EventArgs.Empty });

            // The dialog must open filled from the selected entry, and the edit must replace it at
            // index 1 rather than append a new entry.
            Assert.Equal("127.0.0.1 : 3700", shown);
            Assert.Equal(new[] { "knx-gw.example : 3671", "localhost : 3700" }, Items());
        }

        [Fact]
        public void DeleteRemovesTheSelectedEntry()
        {
            Show("knx-gw.example", 3671, "127.0.0.1", 3700);
            Get<ListBox>("LSB_TunDevs").SelectedIndex = 0;
            Get<Button>("BTN_Delete").PerformClick();
            Assert.Equal(new[] { "127.0.0.1 : 3700" }, Items());
        }

        /// <summary>
        /// Binds 127.0.0.1:3671 as another program would: Mono sets SO_REUSEADDR on its own
        /// sockets, with which two of them could share the port.
        /// </summary>
        private static Socket Hold3671()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // Without reuse this bind fails while the relay holds the port, and the relay's own
            // socket can't share the port with it.
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 3671));
            return s;
        }

        /// <summary>
        /// True when the port can't be bound, which the tests take to mean the relay is listening;
        /// any other program on that port gives the same result.
        /// </summary>
        private static bool RelayOpen()
        {
            try
            {
                Hold3671().Close();
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        [Fact]
        public void StartOpensTheRelayAndLocksTheListUntilStop()
        {
            using (UdpClient device = Relay.Open())
            {
                // The device is a local socket on a free port, so Start succeeds without real
                // hardware.
                Show("127.0.0.1", ((IPEndPoint)device.Client.LocalEndPoint).Port);
                Get<ListBox>("LSB_TunDevs").SelectedIndex = 0;
                Button start = Get<Button>("BTN_Start");

                start.PerformClick();
                Assert.Equal("Stop", start.Text);
                Assert.True(RelayOpen());
                // While the relay runs, the list and the buttons that change it must all be
                // disabled.
                Assert.False(Get<ListBox>("LSB_TunDevs").Enabled || Get<Button>("BTN_New").Enabled || Get<Button>("BTN_Delete").Enabled);

                start.PerformClick();
                Assert.Equal("Start", start.Text);
                Assert.False(RelayOpen());
                Assert.True(Get<ListBox>("LSB_TunDevs").Enabled && Get<Button>("BTN_New").Enabled && Get<Button>("BTN_Delete").Enabled);
            }
        }

        [Fact]
        public void StartFailsOnAnUnknownNameOrATakenPort()
        {
            // The first entry uses a reserved name that can't resolve; the second is started while
            // Hold3671 keeps port 3671 taken.
            Show("no-such-host.invalid", 3671, "127.0.0.1", 3700);
            ListBox lsb = Get<ListBox>("LSB_TunDevs");
            Button start = Get<Button>("BTN_Start");

            lsb.SelectedIndex = 0;
            string[] message = OnNextMessage();
            start.PerformClick();
            Assert.NotNull(message[0]);
            Assert.Equal("Start", start.Text);
            Assert.False(RelayOpen());

            lsb.SelectedIndex = 1;
            // The port is held only during the click and is released before RelayOpen checks
            // again.
            using (Hold3671())
            {
                message = OnNextMessage();
                start.PerformClick();
            }
            Assert.NotNull(message[0]);
            Assert.Equal("Start", start.Text);
            Assert.False(RelayOpen());
        }

        [Fact]
        public void AnErrorWhileRelayingShowsOnTheWindowsThreadAndStopsTheRelay()
        {
            // Not in a using block, because it is closed straight after Start so the next forward
            // to it fails.
            UdpClient device = Relay.Open();
            Show("127.0.0.1", ((IPEndPoint)device.Client.LocalEndPoint).Port);
            Get<ListBox>("LSB_TunDevs").SelectedIndex = 0;
            Button start = Get<Button>("BTN_Start");
            start.PerformClick();
            device.Close();

            // The box is expected once a tool frame fails to reach the closed device.
            string[] message = OnNextMessage();
            using (UdpClient tool = Relay.Open())
            {
                Relay.FromTool(tool, RelayTests.GroupWrite);
            }
            // Pumps messages for up to five seconds, so the error can show its box on the window's
            // thread and stop the relay.
            for (int i = 0; i < 50 && start.Text != "Start"; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(100);
            }
            Assert.Equal("Error in TunDev", message[0]);
            // Null means the box was shown on the window's own thread.
            Assert.Null(message[1]);
            Assert.Equal("Start", start.Text);
            Assert.False(RelayOpen());
        }
    }
}
