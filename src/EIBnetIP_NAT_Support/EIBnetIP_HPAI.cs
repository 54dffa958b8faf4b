/*
 * Reads and writes an 8-byte address-and-port record at a given offset inside a caller's byte
 * array. Read fills the four fields from the buffer, and Write emits them back in the same layout:
 * length byte, protocol byte, four address bytes, then a big-endian port. Clear resets everything
 * to zero or IPAddress.Any.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace EIBnetIP_NAT_Support
{
	public class EIBnetIP_HPAI
	{
		private byte m_Length;
		private byte m_ProtType;
		private IPAddress m_IPAddress;
		private ushort m_Port;

		public EIBnetIP_HPAI()
		{
			Clear ();
		}
		public void Clear()
		{
			m_Length = 0;
			m_ProtType = 0;
			m_IPAddress = IPAddress.Any;
			m_Port = 0;
		}
		public bool Read(byte[] data, int pos)
		{
			// Both methods need 8 bytes from pos; e.g. a 10-byte array accepts pos 0..2.
			if (data.Length < pos+8)
			{
				return false;
			}

			MemoryStream bs = new MemoryStream (data);
			BinaryReader br = new BinaryReader (bs);
			try
			{
				bs.Position = pos;

				m_Length = br.ReadByte ();
				m_ProtType = br.ReadByte ();

				// Length and protocol are already overwritten when this rejects, so a failed Read
				// leaves the object partly updated.
				if (m_ProtType != 1)
				{
					return false;
				}

				m_IPAddress = new IPAddress (br.ReadUInt32 ());
				// ReadUInt16 is little-endian, and the swap turns the wire bytes 0x0E 0x57 into
				// port 3671 on a little-endian host.
				m_Port = (ushort) IPAddress.NetworkToHostOrder ((short) br.ReadUInt16 ());
			}
			catch
			{
				return false;
			}
			return true;
		}
		public bool Write(byte[] data, int pos)
		{
			if (data.Length < pos+8)
			{
				return false;
			}

			// The stream writes straight into the caller's array and cannot grow it, so a write
			// past its end throws and returns false.
			MemoryStream bs = new MemoryStream (data);
			BinaryWriter bw = new BinaryWriter (bs);
			try
			{
				bs.Position = pos;

				bw.Write (m_Length);
				bw.Write (m_ProtType);
				bw.Write (m_IPAddress.GetAddressBytes ());
				bw.Write (IPAddress.HostToNetworkOrder ((short) m_Port));
			}
			catch
			{
				return false;
			}
			return true;
		}

		public byte Length
		{
			get { return m_Length; }
			set { m_Length = value; }
		}
		
		public byte ProtType
		{
			get { return m_ProtType; }
			set { m_ProtType = value; }
		}
		
		public System.Net.IPAddress ipaddr
		{
			get { return m_IPAddress; }
			set { m_IPAddress = value; }
		}

		public ushort Port
		{
			get { return m_Port; }
			set { m_Port = value; }
		}
	}
}
