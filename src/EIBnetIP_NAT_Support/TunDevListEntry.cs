/*
 * A serializable host address or DNS name with a port, printed as "host : port".
 */
using System;

namespace EIBnetIP_NAT_Support
{
    [Serializable]
    public struct TunDevListEntry
    {
        public string IPAddrOrDns;
        public ushort Port;
        public override string ToString()
        {
            return IPAddrOrDns + " : " + Port.ToString();
        }
    }
}
