/*
 * Checks, over loopback UDP sockets, that the relay passes frames between a tool and a device and
 * rewrites them where the tests expect. Each test builds a Relay, opens a connection with Connect
 * and Accept, then sends frames with FromTool, FromDevice, AssertToTool and AssertToDevice. It
 * checks the output by byte offsets, or uses Dropped to check that nothing arrived. The channel
 * from Accept and the sockets named in Connect decide where later frames go, so each test connects
 * before it relays on a channel. The last tests cover error handlers and how a socket closes.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DALVINIA.Communication;
using Xunit;

namespace EIBnetIP_NAT_Support.Tests
{
    public class RelayTests
    {
        /// <summary>
        /// Eight bytes expected wherever the relay blanks an endpoint; compared whole against
        /// slices cut by Part.
        /// </summary>
        private static readonly byte[] NoEndpoint = { 0x08, 0x01, 0, 0, 0, 0, 0, 0 };
        /// <summary>
        /// Eight bytes the tool must see in place of the device's endpoint, so these tests rely on
        /// the relay listening at the fixed address and port these bytes hold.
        /// </summary>
        private static readonly byte[] RelayEndpoint = { 0x08, 0x01, 127, 0, 0, 1, 0x0E, 0x57 };
        /// <summary>
        /// A TUNNELING_REQUEST on channel 7 that carries a group write.
        /// </summary>
        internal static readonly byte[] GroupWrite = Relay.Frame(0x0420, 0x04, 0x07, 0x00, 0x00, 0x29, 0x00, 0xBC, 0xE0, 0x11, 0x01, 0x0A, 0x03, 0x01, 0x00, 0x81);

        /// <summary>
        /// Copies count bytes from pos so a slice of a received frame can be compared with
        /// Assert.Equal; throws if the frame is shorter than pos plus count.
        /// </summary>
        private static byte[] Part(byte[] frame, int pos, int count)
        {
            byte[] p = new byte[count];
            Array.Copy(frame, pos, p, 0, count);
            return p;
        }

        /// <summary>
        /// The tool's connect request reaches the device with both endpoints 0.0.0.0:0, and the
        /// device's response reaches the tool with the relay's endpoint and the channel.
        /// </summary>
        private static void AssertConnectRewritten(Relay r, byte conType, byte chid)
        {
            // The request is read where the device receives it; both eight-byte slices, at offsets
            // 6 and 14, must equal NoEndpoint.
            byte[] req = r.Connect(conType, r.ToolCtrl, r.ToolData);
            Assert.Equal(NoEndpoint, Part(req, 6, 8));
            Assert.Equal(NoEndpoint, Part(req, 14, 8));

            // The answer read at the tool must carry RelayEndpoint from offset 8 and the given
            // channel at offset 6, so later frames on that channel can be matched to this tool.
            byte[] resp = r.Accept(chid, conType, r.ToolCtrl);
            Assert.Equal(RelayEndpoint, Part(resp, 8, 8));
            Assert.Equal(chid, resp[6]);
        }

        [Fact]
        public void TunnellingConnectionIsRelayedWithEndpointsRewritten()
        {
            using (Relay r = new Relay())
            {
                AssertConnectRewritten(r, 0x04, 0x07);
                // Each frame sent one way is followed by the other side's answer on channel 7, so
                // data is shown to flow both ways after the connect.
                r.AssertToTool(GroupWrite, r.ToolData);
                r.AssertToDevice(r.ToolData, Relay.Frame(0x0421, 0x04, 0x07, 0x00, 0x00));
                r.AssertToDevice(r.ToolData, Relay.Frame(0x0420, 0x04, 0x07, 0x01, 0x00, 0x11, 0x00, 0xBC, 0xE0, 0x00, 0x00, 0x0A, 0x03, 0x01, 0x00, 0x80));
                r.AssertToTool(Relay.Frame(0x0421, 0x04, 0x07, 0x01, 0x00), r.ToolData);
            }
        }

        [Fact]
        public void DeviceManagementConnectionIsRelayedUntilTheDeviceConfirmsTheDisconnect()
        {
            using (Relay r = new Relay())
            {
                // Same connect check with the other connection type and channel 9, then the same
                // kind of exchange as the tunnelling test.
                AssertConnectRewritten(r, 0x03, 0x09);
                r.AssertToTool(Relay.Frame(0x0310, 0x04, 0x09, 0x00, 0x00, 0xFC, 0x00, 0x00, 0x01, 0x01, 0x01), r.ToolData);
                r.AssertToDevice(r.ToolData, Relay.Frame(0x0311, 0x04, 0x09, 0x00, 0x00));
                r.AssertToDevice(r.ToolData, Relay.Frame(0x0310, 0x04, 0x09, 0x01, 0x00, 0xFC, 0x00, 0x00, 0x01, 0x01, 0x01));
                r.AssertToTool(Relay.Frame(0x0311, 0x04, 0x09, 0x01, 0x00), r.ToolData);

                // The tool's request carries its own control endpoint, which must reach the device
                // blanked at offset 8.
                Relay.FromTool(r.ToolCtrl, Relay.Frame(0x0209, Relay.Concat(new byte[] { 0x09, 0x00 }, Relay.Hpai(r.ToolCtrl))));
                Assert.Equal(NoEndpoint, Part(r.Receive(r.Device), 8, 8));
                // The device's answer must go back to the control socket the request came from.
                r.AssertToTool(Relay.Frame(0x020A, 0x09, 0x00), r.ToolCtrl);

                // Once that answer has passed, the connection is over, so a further device frame
                // on channel 9 reaches no tool.
                r.FromDevice(Relay.Frame(0x0310, 0x04, 0x09, 0x02, 0x00, 0xFC, 0x00, 0x00, 0x01, 0x01, 0x01));
                Assert.True(Relay.Dropped(r.ToolData));
            }
        }

        [Fact]
        public void ConnectionStateGoesByChannelAndTheDevicesDisconnectEndsTheConnection()
        {
            using (Relay r = new Relay())
            using (UdpClient devCtrl = Relay.Open())
            using (UdpClient devData = Relay.Open())
            {
                r.Connect(0x04, r.ToolCtrl, r.ToolData);
                r.Accept(0x07, 0x04, r.ToolCtrl);
                // A second client with its own control and data sockets opens the other connection
                // type on channel 9, so two channels are open at once.
                r.Connect(0x03, devCtrl, devData);
                r.Accept(0x09, 0x03, devCtrl);

                Relay.FromTool(devCtrl, Relay.Frame(0x0207, Relay.Concat(new byte[] { 0x09, 0x00 }, Relay.Hpai(devCtrl))));
                Assert.Equal(NoEndpoint, Part(r.Receive(r.Device), 8, 8));
                // Each answer must reach its own channel's control socket, which shows that
                // answers are matched by channel and not by order of arrival.
                r.AssertToTool(Relay.Frame(0x0208, 0x09, 0x00), devCtrl);
                r.AssertToTool(Relay.Frame(0x0208, 0x07, 0x00), r.ToolCtrl);

                // An answer from the device that no request on channel 7 is waiting for is not
                // passed on.
                r.FromDevice(Relay.Frame(0x020A, 0x07, 0x21));
                Assert.True(Relay.Dropped(r.ToolCtrl));

                // A request started by the device must reach the tool with the relay's endpoint,
                // and the tool's answer must go back to the device.
                r.FromDevice(Relay.Frame(0x0209, Relay.Concat(new byte[] { 0x07, 0x00 }, Relay.Hpai(r.Device))));
                Assert.Equal(RelayEndpoint, Part(r.Receive(r.ToolCtrl), 8, 8));
                r.AssertToDevice(r.ToolCtrl, Relay.Frame(0x020A, 0x07, 0x00));

                // After that exchange channel 7 is closed, so the device's data frame on it is
                // dropped.
                r.FromDevice(GroupWrite);
                Assert.True(Relay.Dropped(r.ToolData));
            }
        }

        [Fact]
        public void FailedConnectGoesToTheLastConnectRequestsKind()
        {
            using (Relay r = new Relay())
            using (UdpClient devCtrl = Relay.Open())
            {
                // The refusal carries channel 0, so nothing in it says which client to send it to;
                // the test expects the client of the most recent connect request.
                byte[] refused = Relay.Frame(0x0206, 0x00, 0x24);

                r.Connect(0x04, r.ToolCtrl, r.ToolData);
                r.AssertToTool(refused, r.ToolCtrl);

                // The second request comes from devCtrl with another type, and the same refusal
                // must now go there rather than to the tool.
                r.Connect(0x03, devCtrl, r.ToolData);
                r.AssertToTool(refused, devCtrl);
            }
        }

        [Fact]
        public void FramesOfAnotherVersionOrHeaderLengthAreDropped()
        {
            using (Relay r = new Relay())
            {
                r.Connect(0x04, r.ToolCtrl, r.ToolData);
                r.Accept(0x07, 0x04, r.ToolCtrl);

                // Cloned so the shared GroupWrite stays intact for other tests; only byte 1
                // differs from the original.
                byte[] otherVersion = (byte[])GroupWrite.Clone();
                otherVersion[1] = 0x20;
                r.FromDevice(otherVersion);
                Assert.True(Relay.Dropped(r.ToolData));

                byte[] otherHeaderLength = Relay.Frame(0x0421, 0x04, 0x07, 0x00, 0x00);
                // Byte 0 is changed on a frame from the tool, so the drop is checked in the other
                // direction as well.
                otherHeaderLength[0] = 0x08;
                Relay.FromTool(r.ToolData, otherHeaderLength);
                Assert.True(Relay.Dropped(r.Device));
            }
        }

        [Fact]
        public void RefusedDeviceRaisesTunDevErrorButCloseRaisesNone()
        {
            using (Relay r = new Relay())
            {
                ManualResetEvent raised = new ManualResetEvent(false);
                // With the device socket closed, forwarding to it fails, and this handler must be
                // raised within three seconds.
                r.Td.ErrorHandlers += delegate { raised.Set(); };
                r.Ls.ErrorHandlers += delegate { };
                r.Device.Close();
                Relay.FromTool(r.ToolData, GroupWrite);
                Assert.True(raised.WaitOne(3000));

                // The tool goes on sending; a refused send must not end the process.
                for (int i = 0; i < 3; i++)
                {
                    Relay.FromTool(r.ToolData, GroupWrite);
                    Thread.Sleep(100);
                }
            }

            // Before a handler is attached, an error must not end the process either.
            using (Relay r = new Relay())
            {
                // Same failure with no handler attached; the test passes only if the process
                // survives the half-second wait.
                r.Device.Close();
                Relay.FromTool(r.ToolData, GroupWrite);
                Thread.Sleep(500);
            }

            // Disposing a relay with handlers attached must not raise them; the later sleep gives
            // a late callback time to set the flag.
            bool closeRaised = false;
            using (Relay r = new Relay())
            {
                r.Td.ErrorHandlers += delegate { closeRaised = true; };
                r.Ls.ErrorHandlers += delegate { closeRaised = true; };
            }
            Thread.Sleep(500);
            Assert.False(closeRaised);
        }

        /// <summary>
        /// A socket whose handler takes a while, as a forward to a slow peer would.
        /// </summary>
        private class SlowCom : UDP_Com
        {
            /// <summary>
            /// Set as the handler starts, so the test knows a datagram is in hand before it calls
            /// Close.
            /// </summary>
            public readonly ManualResetEvent Entered = new ManualResetEvent(false);
            public bool Done;

            public SlowCom(IPEndPoint ep) : base(ep)
            {
            }

            protected override void OnReceiveUDPData(UDP_RMessage rm)
            {
                Entered.Set();
                // Keeps the handler busy so Close is called while it runs; Done is set only
                // afterwards.
                Thread.Sleep(500);
                Done = true;
            }
        }

        [Fact]
        public void CloseWaitsForTheDatagramInHand()
        {
            IPEndPoint ep;
            // A port is bound and released only to learn a free one for SlowCom to bind.
            using (UdpClient free = Relay.Open())
            {
                ep = (IPEndPoint)free.Client.LocalEndPoint;
            }
            SlowCom com = new SlowCom(ep);
            using (UdpClient c = Relay.Open())
            {
                c.Send(new byte[] { 1 }, 1, ep);
            }
            Assert.True(com.Entered.WaitOne(3000));
            // Close must wait for the running handler, so Done is already true when it returns.
            com.Close();
            Assert.True(com.Done);
        }
    }
}
