using System;
using Xunit;

namespace EIBnetIP_NAT_Support.Tests
{
    public class RelayTests
    {
        private static readonly byte[] NoEndpoint = { 0x08, 0x01, 0, 0, 0, 0, 0, 0 };
        private static readonly byte[] RelayEndpoint = { 0x08, 0x01, 127, 0, 0, 1, 0x0E, 0x57 };

        private static byte[] Part(byte[] frame, int pos, int count)
        {
            byte[] p = new byte[count];
            Array.Copy(frame, pos, p, 0, count);
            return p;
        }

        [Fact]
        public void TunnellingConnectionIsRelayedWithEndpointsRewritten()
        {
            using (Relay r = new Relay())
            {
                byte[] req = r.Connect(0x04);
                Assert.Equal(NoEndpoint, Part(req, 6, 8));
                Assert.Equal(NoEndpoint, Part(req, 14, 8));

                byte[] resp = r.Accept(0x07, 0x04);
                Assert.Equal(RelayEndpoint, Part(resp, 8, 8));
                Assert.Equal(0x07, resp[6]);

                byte[] tunReq = Relay.Frame(0x0420, 0x04, 0x07, 0x00, 0x00, 0x29, 0x00, 0xBC, 0xE0, 0x11, 0x01, 0x0A, 0x03, 0x01, 0x00, 0x81);
                r.FromDevice(tunReq);
                Assert.Equal(tunReq, r.Receive(r.ToolData));
            }
        }
    }
}
