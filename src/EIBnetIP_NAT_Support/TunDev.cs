/*
 * Gateway-facing UDP side of the relay: its base gets any local address, port 0 and the gateway
 * endpoint. SendDataToTunDev sends through it, and received packets go to the LocalServer set by
 * ActivateTunDev.
 */
using System.Net;
using DALVINIA.Communication;

namespace EIBnetIP_NAT_Support
{
    public class TunDev : UDP_Com
    {
        private LocalServer m_ls;
		private IPEndPoint m_IPTunDev;

        public TunDev(IPEndPoint IPTunDev)
            : base(new IPEndPoint(IPAddress.Any, 0x0000), IPTunDev)
        {
			this.m_IPTunDev = IPTunDev;
        }

        public bool ActivateTunDev(LocalServer ls)
        {
            if (ls == null)
            {
                return false;
            }

            this.m_ls = ls;
            return true;
        }

		public void SendDataToTunDev(byte[] data)
		{
			SendData(data);
		}

        /* receive packets from tunnelling device */
        protected override void OnReceiveUDPData(UDP_RMessage rm) // this method is called when TunDev receives data
        {
            // Packets arriving before ActivateTunDev are dropped.
            if (this.m_ls != null)
            {
                m_ls.SendDataToETS(rm.data);
            }
        }
    }
}
