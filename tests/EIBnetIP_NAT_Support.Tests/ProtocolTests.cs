/*
 * Tests the EIBnet/IP header and HPAI parsers on fixed byte arrays, checking big-endian fields and
 * that short or non-UDP input is refused.
 */
using System.Net;
using Xunit;

namespace EIBnetIP_NAT_Support.Tests
{
    public class ProtocolTests
    {
        [Fact]
        public void HeaderReadsBigEndianFieldsAndNeedsSixBytes()
        {
            EIBnetIPHeader h = new EIBnetIPHeader();
            Assert.True(h.Read(new byte[] { 0x06, 0x10, 0x02, 0x06, 0x01, 0x14 }));
            Assert.Equal(0x0206, h.ServiceCode);
            Assert.Equal(0x0114, h.TotalLength);
            Assert.False(new EIBnetIPHeader().Read(new byte[5]));
        }

        [Fact]
        public void HpaiReadsAndWritesBigEndianPortAndRefusesShortOrNonUdp()
        {
            EIBnetIP_HPAI hpai = new EIBnetIP_HPAI();
            // Read starts at offset 1, so the leading 0xFF is skipped; the port bytes 0x0E 0x57
            // give 3671.
            Assert.True(hpai.Read(new byte[] { 0xFF, 0x08, 0x01, 127, 0, 0, 1, 0x0E, 0x57 }, 1));
            Assert.Equal(IPAddress.Loopback, hpai.ipaddr);
            Assert.Equal(3671, hpai.Port);

            hpai.Port = 0x1234;
            byte[] written = new byte[9];
            Assert.True(hpai.Write(written, 1));
            // Byte 0 stays zero because Write starts at offset 1.
            Assert.Equal(new byte[] { 0x00, 0x08, 0x01, 127, 0, 0, 1, 0x12, 0x34 }, written);

            // From offset 1, an 8-byte buffer leaves only 7 bytes for the 8-byte HPAI.
            Assert.False(hpai.Read(new byte[8], 1));
            Assert.False(hpai.Write(new byte[8], 1));
            // Protocol byte 0x02 is not UDP (0x01).
            Assert.False(new EIBnetIP_HPAI().Read(new byte[] { 0x08, 0x02, 127, 0, 0, 1, 0x0E, 0x57 }, 0));
        }
    }
}
