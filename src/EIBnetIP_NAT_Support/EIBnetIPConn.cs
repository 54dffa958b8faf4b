/*
 * Groups one connection's control and data HPAIs with its channel ID.
 */
namespace EIBnetIP_NAT_Support
{
    internal struct EIBnetIPConn
    {
        public EIBnetIP_HPAI Control;
        public EIBnetIP_HPAI Data;
        public byte ChannelID;
    }
}
