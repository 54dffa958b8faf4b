/*
 * Parses the fixed six-byte header at the start of a received datagram into four fields. Callers
 * run Read first and check its result before using the properties; until a successful Read, they
 * return zero.
 */
using System;
using System.Net;
using System.IO;

namespace EIBnetIP_NAT_Support
{
    public class EIBnetIPHeader
    {
        private byte m_HeaderLength;
        private byte m_EIBnetIPVersion;
        private UInt16 m_ServiceCode;
        private UInt16 m_TotalLength;

        public EIBnetIPHeader()
        {
        }

        public bool Read(byte[] ba)
        {
            // Six bytes is the whole header, so the length check leaves the catch only for read
            // failures. Example: bytes 06 10 02 05 00 1A give HeaderLength 6, version 0x10,
            // ServiceCode 0x0205 and TotalLength 26, with the two 16-bit fields taken high byte
            // first.
            if (ba.Length < 6)
                return false;
            MemoryStream ms = new MemoryStream(ba);
            BinaryReader br = new BinaryReader(ms);
            try
            {
                m_HeaderLength = br.ReadByte();
                m_EIBnetIPVersion = br.ReadByte();
                m_ServiceCode = (UInt16)IPAddress.NetworkToHostOrder((short)br.ReadUInt16());
                m_TotalLength = (UInt16)IPAddress.NetworkToHostOrder((short)br.ReadUInt16());
            }
            catch
            {
                return false;
            }

            return true;
        }

        public byte HeaderLength { get { return m_HeaderLength; } }
        public byte EIBnetIPVersion { get { return m_EIBnetIPVersion; } }
        public UInt16 ServiceCode { get { return m_ServiceCode; } }
        public UInt16 TotalLength { get { return m_TotalLength; } }

    }
}
