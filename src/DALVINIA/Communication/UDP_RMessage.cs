using System.Net;
using System.Net.Sockets;
using System.Threading; // For Thread

namespace DALVINIA.Communication
{
    /// <summary>
    /// One received datagram together with the address it came from.
    /// </summary>
    public struct UDP_RMessage
    {
        public IPEndPoint SenderEP; // IP address + Port
        public byte[] data;
    }
}
