using System;
using System.Net;
using System.Net.Sockets;
using System.Threading; // For Thread

using DALVINIA.Communication;

namespace EIBnetIP_NAT_Support
{
    public class LocalServer : UDP_Com
    {
        #region constants
        // Service Code Definition
        // Core...
        private const UInt16 DESCRIPTION_REQUEST  = 0x0203; // not needed to be forwarded
        private const UInt16 DESCRIPTION_RESPONSE = 0x0204; // not needed to be forwarded
        private const UInt16 CONNECT_REQUEST      = 0x0205;
        private const UInt16 CONNECT_RESPONSE     = 0x0206;
        // Device Management...
        private const UInt16 DEVICE_CONFIGURATION_REQUEST = 0x0310;
        private const UInt16 DEVICE_CONFIGURATION_ACK     = 0x0311; // respond to DEVICE_CONFIGURATION_REQUEST
        // Tunnelling...
        private const UInt16 TUNNELING_REQUEST = 0x0420;
        private const UInt16 TUNNELING_ACK     = 0x0421; // respond to TUNNELING_REQUEST
        // Connection Management...
        private const UInt16 CONNECTIONSTATE_REQUEST  = 0x0207;
        private const UInt16 CONNECTIONSTATE_RESPONSE = 0x0208;
        private const UInt16 DISCONNECT_REQUEST       = 0x0209;
        private const UInt16 DISCONNECT_RESPONSE      = 0x020A;

        #region Positions of fields within EIBnet/IP messages ([offset in decimal bytes])
            #region description request
            private const byte DESCRREQ_HPAI_POS = 6;
            #endregion
            #region connect request
            /// <summary>
            /// Offsets after the 6-byte header: control HPAI at 6-13, data HPAI at 14-21, then the
            /// CRI whose second byte (23) is the connection type, so a request must be at least 24
            /// bytes to read it.
            /// </summary>
            private const byte CONREQ_HPAI_POS_CTRL = 6;
            private const byte CONREQ_HPAI_POS_DATA = 14;
            private const byte CONREQ_CONTYPE_POS   = 23;
            #endregion
            #region connect response
            /// <summary>
            /// Channel ID and status follow the header, the 8-byte data endpoint HPAI spans 8-15
            /// and the CRD's type byte sits at 17, so a full success response is at least 18 bytes.
            /// </summary>
            private const byte CONRESP_CHID_POS   = 6;
            private const byte CONRESP_STATUS_POS = 7;
            private const byte CONRESP_HPAI_POS   = 8;
            private const byte CONRESP_CONTYPE_POS = 17;
            #endregion
            #region connection state request
            /// <summary>
            /// Channel ID at 6 and the client's control HPAI at 8; the disconnect request uses the
            /// same layout.
            /// </summary>
            private const byte CONSTATEREQ_CHID_POS = 6;
            private const byte CONSTATEREQ_HPAI_POS = 8;
            #endregion
            #region connection state response
            private const byte CONSTATERESP_CHID_POS   = 6;
            private const byte CONSTATERESP_STATUS_POS = 7;
            #endregion
            #region disconnect request
            private const byte DISCONREQ_CHID_POS = 6;
            private const byte DISCONREQ_HPAI_POS = 8;
            #endregion
            #region disconnect response
            private const byte DISCONRESP_CHID_POS   = 6;
            private const byte DISCONRESP_STATUS_POS = 7;
            #endregion
        #endregion

        #endregion
        
        /// <summary>
        /// Gateway side; every packet accepted from the local tool leaves through its
        /// SendDataToTunDev.
        /// </summary>
        private TunDev m_td;

        /// <summary>
        /// One header parser per direction: m_ieh for packets from the gateway, m_oeh for packets
        /// from the local tool; each is refilled by Read at the start of its handler.
        /// </summary>
        private EIBnetIPHeader m_ieh;
        private EIBnetIPHeader m_oeh;

        /// <summary>
        /// Per-connection state: the HPAIs read from the tool's CONNECT_REQUEST and the channel ID
        /// from the gateway's CONNECT_RESPONSE. Channel IDs keep their value after a disconnect.
        /// </summary>
        private EIBnetIPConn m_ecTun;
        private EIBnetIPConn m_ecDev;

        private EIBnetIP_HPAI m_ETSDescReqHPAI;
        /// <summary>
        /// Loopback:3671, written into packets going to the tool so it sees this server as the
        /// endpoint to talk to instead of the gateway.
        /// </summary>
        private EIBnetIP_HPAI m_TDHPAI;
        private EIBnetIP_HPAI m_AnyHPAI;

        /// <summary>
        /// Loopback endpoints built from the ports in the tool's CONNECT_REQUEST. Null means no
        /// connection of that kind is open, and gateway packets for it are dropped.
        /// </summary>
        private IPEndPoint m_ETSTunCtrlEP;
        private IPEndPoint m_ETSTunDataEP;
        private IPEndPoint m_ETSDevCtrlEP;
        private IPEndPoint m_ETSDevDataEP;

        /// <summary>
        /// True when the latest CONNECT_REQUEST was tunnel type. It only routes a short
        /// CONNECT_RESPONSE, which carries no connection type, so with two requests pending the
        /// refusal goes to whichever was sent last.
        /// </summary>
        private bool m_LastConnReqTun;

        /// <summary>
        /// The base gets loopback port 3671, the standard EIBnet/IP port, so the tool addresses
        /// this server as if it were the gateway.
        /// </summary>
        public LocalServer(TunDev td)
            : base(new IPEndPoint(IPAddress.Loopback, 3671))
        {
            this.m_td = td;

            this.m_ieh = new EIBnetIPHeader();
            this.m_oeh = new EIBnetIPHeader();

            this.m_ecTun.Control = new EIBnetIP_HPAI();
            this.m_ecTun.Data = new EIBnetIP_HPAI();
            // Channel IDs start at 0, so until a CONNECT_RESPONSE arrives, state responses and
            // disconnects carrying channel 0 match the tunnel entry first.
            this.m_ecTun.ChannelID = 0x00;

            this.m_ecDev.Control = new EIBnetIP_HPAI();
            this.m_ecDev.Data = new EIBnetIP_HPAI();
            this.m_ecDev.ChannelID = 0x00;
            
            this.m_ETSDescReqHPAI = new EIBnetIP_HPAI();

            this.m_TDHPAI = new EIBnetIP_HPAI();
            this.m_TDHPAI.Length = 0x08;
            this.m_TDHPAI.ProtType = 0x01;
            this.m_TDHPAI.ipaddr = IPAddress.Loopback;
            this.m_TDHPAI.Port = 3671;

            this.m_AnyHPAI = new EIBnetIP_HPAI();
            this.m_AnyHPAI.Length = 0x08;
            this.m_AnyHPAI.ProtType = 0x01;
            this.m_AnyHPAI.ipaddr = IPAddress.Any;
            this.m_AnyHPAI.Port = 0x0000;
        }

        /* receive packets from gateway */
        public void SendDataToETS(Byte[] data) // this method is called when TunDev receives data
        {
            // Packets whose header cannot be read, or that are not version 0x10 with a 6-byte
            // header, are dropped without reply.
            if (!this.m_ieh.Read(data))
            {
                return;
            }

            if (this.m_ieh.EIBnetIPVersion != 0x10 || this.m_ieh.HeaderLength != 0x06)
            {
                return;
            }

            switch (this.m_ieh.ServiceCode)
            {
                // Under 18 bytes means no HPAI or CRD follows the status byte, i.e. a refusal. It
                // has no connection type, so m_LastConnReqTun decides which tool control endpoint
                // gets it.
                case CONNECT_RESPONSE:
                    /* a connection could not be established */
                    if (data.Length < 18)
                    {
                        /* forward to first sender of CONNECT_REQUEST which had connection type 'tunneling' */
                        if (m_LastConnReqTun)
                        {
                            if (this.m_ETSTunCtrlEP != null)
                            {
                                SendData(data, this.m_ETSTunCtrlEP);
                            }
                        }
                        else /* last connection request was 'device management' */
                        {
                            if (this.m_ETSDevCtrlEP != null)
                            {
                                SendData(data, this.m_ETSDevCtrlEP);
                            }
                        }
                    }
                    /* a connection could be established */
                    else
                    {
                        /* replace IP adress (currently unknown) values with the new IP adress */
                        if (!this.m_TDHPAI.Write(data, CONRESP_HPAI_POS))
                        {
                            // Reached when m_TDHPAI could not be placed at offset 8. Otherwise the
                            // tool now sees loopback:3671 as the data endpoint, so its tunnelling
                            // and configuration packets come back here rather than going to the
                            // gateway.
                            return;
                        }

                        /* distinguish between different connection types */ 
                        if (data[CONRESP_CONTYPE_POS] == 0x03) /* device management connection */
                        {
                            /* store channel ID */
                            this.m_ecDev.ChannelID = data[CONRESP_CHID_POS];

                            // The channel ID is stored before forwarding, so it is kept even when
                            // no tool endpoint is set. Types other than 3 (device management) and
                            // 4 (tunnel) are dropped without a reply.
                            if (this.m_ETSDevCtrlEP != null)
                            {
                                SendData(data, this.m_ETSDevCtrlEP);
                            }
                        }
                        else if (data[CONRESP_CONTYPE_POS] == 0x04) /* tunnel connection */
                        {
                            /* store channel ID */
                            this.m_ecTun.ChannelID = data[CONRESP_CHID_POS];

                            if (this.m_ETSTunCtrlEP != null)
                            {
                                SendData(data, this.m_ETSTunCtrlEP);
                            }
                        }
                        else
                        {
                            /* do not support remotelogging, remoteconfiguration */
                            return;
                        }
                    }
                    break;
                // Needs 8 bytes for channel ID (6) and status (7). Routing is by channel ID with
                // the tunnel checked first: if both connections share an ID, say 0 before any
                // CONNECT_RESPONSE, the tunnel endpoint wins while it is set. A response matching
                // neither is dropped.
                case CONNECTIONSTATE_RESPONSE:
                    /* has SubCode */
                    if (data.Length < 8)
                    {
                        return;
                    }
                    
                    if (data[CONSTATERESP_CHID_POS] == this.m_ecTun.ChannelID && this.m_ETSTunCtrlEP != null)
                    {
                        SendData(data, this.m_ETSTunCtrlEP);
                    }
                    else if (data[CONSTATERESP_CHID_POS] == this.m_ecDev.ChannelID && this.m_ETSDevCtrlEP != null)
                    {
                        SendData(data, this.m_ETSDevCtrlEP);
                    }
                    break;
                // The gateway's control HPAI at offset 8 is replaced with loopback:3671 before
                // routing. The packet is sent before the endpoints are nulled and the HPAIs
                // cleared, since SendData still needs the endpoint. Afterwards tunnelling or
                // configuration packets for that connection are dropped until a new
                // CONNECT_REQUEST.
                case DISCONNECT_REQUEST:
                    /* replace IP adress (currently unknown) values with the new IP adress */
                    if (!this.m_TDHPAI.Write(data, DISCONREQ_HPAI_POS))
                    {
                        return;
                    }

                    if (data[DISCONREQ_CHID_POS] == this.m_ecTun.ChannelID && this.m_ETSTunCtrlEP != null)
                    {
                        SendData(data, this.m_ETSTunCtrlEP);
                        this.m_ETSTunCtrlEP = null;
                        this.m_ETSTunDataEP = null;

                        m_ecTun.Control.Clear();
                        m_ecTun.Data.Clear();
					}
                    else if (data[DISCONREQ_CHID_POS] == this.m_ecDev.ChannelID && this.m_ETSDevCtrlEP != null)
                    {
                        SendData(data, this.m_ETSDevCtrlEP);
                        this.m_ETSDevCtrlEP = null;
                        this.m_ETSDevDataEP = null;

                        m_ecDev.Control.Clear();
                        m_ecDev.Data.Clear();
                    }
                    break;
                // A non-zero status drops the response and leaves the connection's endpoints in
                // place. With status 0 it is routed by channel ID, and the matching connection is
                // torn down the same way as for a disconnect request.
                case DISCONNECT_RESPONSE:
                    /* has SubCode */
                    if (data.Length < 8)
                    {
                        return;
                    }

                    /* check status */
                    if (data[DISCONRESP_STATUS_POS] != 0x00)
                    {
                        return;
                    }

                    if (data[DISCONRESP_CHID_POS] == this.m_ecTun.ChannelID && this.m_ETSTunCtrlEP != null)
                    {
                        SendData(data, this.m_ETSTunCtrlEP);
                        this.m_ETSTunCtrlEP = null;
                        this.m_ETSTunDataEP = null;

                        m_ecTun.Control.Clear();
                        m_ecTun.Data.Clear();
                    }
                    else if (data[DISCONRESP_CHID_POS] == this.m_ecDev.ChannelID && this.m_ETSDevCtrlEP != null)
                    {
                        SendData(data, this.m_ETSDevCtrlEP);
                        this.m_ETSDevCtrlEP = null;
                        this.m_ETSDevDataEP = null;

                        m_ecDev.Control.Clear();
                        m_ecDev.Data.Clear();
                    }
                    break;
                // Tunnelling and configuration packets get no channel ID check. They go to
                // whichever data endpoint is set, tunnel or device management chosen by service
                // code alone.
                case TUNNELING_REQUEST:
                    if (this.m_ETSTunDataEP != null)
                    {
                        SendData(data, this.m_ETSTunDataEP);
                    }
                    break;
                case TUNNELING_ACK:
                    if (this.m_ETSTunDataEP != null)
                    {
                        SendData(data, this.m_ETSTunDataEP);
                    }
                    break;
                case DEVICE_CONFIGURATION_REQUEST:
                    if (this.m_ETSDevDataEP != null)
                    {
                        SendData(data, this.m_ETSDevDataEP);
                    }
                    break;
                case DEVICE_CONFIGURATION_ACK:
                    if (this.m_ETSDevDataEP != null)
                    {
                        SendData(data, this.m_ETSDevDataEP);
                    }
                    break;
                // Description packets and unknown service codes are not passed to the tool.
                default:
                    break;
            }
        }

        /* receive packets from ETS EIB Monitor/Programming Tool */
        protected override void OnReceiveUDPData(UDP_RMessage rm) // this method is called when local server receives data
        {
            // Same header checks as SendDataToETS, using the separate parser m_oeh.
            if (!this.m_oeh.Read(rm.data))
            {
                return;
            }

            if (this.m_oeh.EIBnetIPVersion != 0x10 || this.m_oeh.HeaderLength != 0x06)
            {
                return;
            }

            switch (this.m_oeh.ServiceCode)
            {
                // 24 bytes are needed to reach the connection type at offset 23; shorter requests
                // are dropped.
                case CONNECT_REQUEST:
                    /* check for SubLayer indicating the type of connection ('device management' or 'tunnel connection') */
                    if (rm.data.Length < 24)
                    {
                        return;
                    }
                    
                    /* distinguish between different connection types */
                    if (rm.data[CONREQ_CONTYPE_POS] == 0x03) /* device management connection */
                    {
                        /* read Control Endpoint HPAI */
                        if (!this.m_ecDev.Control.Read(rm.data, CONREQ_HPAI_POS_CTRL)) /* update Control Endpoint HPAI information in conntab */
                        {
                            return;
                        }
                        /* read new data endpoint */
                        if (!this.m_ecDev.Data.Read(rm.data, CONREQ_HPAI_POS_DATA)) /* update Data Endpoint HPAI information in conntab */
                        {
                            return;
                        }

                        /* build new IPEndPoints */
                        this.m_ETSDevCtrlEP = new IPEndPoint(IPAddress.Loopback, this.m_ecDev.Control.Port);
                        this.m_ETSDevDataEP = new IPEndPoint(IPAddress.Loopback, this.m_ecDev.Data.Port);
                                                
                        /* clear */
                        this.m_ecDev.Control.ipaddr = IPAddress.Any;
                        this.m_ecDev.Control.Port = 0x0000;
                        this.m_ecDev.Data.ipaddr = IPAddress.Any;
                        this.m_ecDev.Data.Port = 0x0000;

                        // Set before the writes below, so it changes even when a write fails and
                        // the request is not forwarded.
                        this.m_LastConnReqTun = false;

                        /* write new Control Endpoint HPAI */
                        if (!this.m_ecDev.Control.Write(rm.data, CONREQ_HPAI_POS_CTRL)) /* write back the modified reference as it gets initialized new every time (struct) */
                        {
                            return;
                        }
                        /* write new Data Endpoint HPAI */
                        if (!this.m_ecDev.Data.Write(rm.data, CONREQ_HPAI_POS_DATA))
                        {
                            return;
                        }

						// Forwarded only when both HPAIs were read and rewritten. An earlier
						// failed write returns after the endpoints have already been replaced.
						m_td.SendDataToTunDev(rm.data);
					}
                    else if (rm.data[CONREQ_CONTYPE_POS] == 0x04) /* tunnel connection */
                    {
                        /* read Control Endpoint HPAI */
                        if (!this.m_ecTun.Control.Read(rm.data, CONREQ_HPAI_POS_CTRL)) /* update Control Endpoint HPAI information in conntab */
                        {
                            return;
                        }
                        /* read new data endpoint */
                        if (!this.m_ecTun.Data.Read(rm.data, CONREQ_HPAI_POS_DATA)) /* update Data Endpoint HPAI information in conntab */
                        {
                            return;
                        }

                        /* build new IPEndPoints */
						this.m_ETSTunCtrlEP = new IPEndPoint(IPAddress.Loopback, this.m_ecTun.Control.Port);
						this.m_ETSTunDataEP = new IPEndPoint(IPAddress.Loopback, this.m_ecTun.Data.Port);

                        /* clear */
                        this.m_ecTun.Control.ipaddr = IPAddress.Any;
                        this.m_ecTun.Control.Port = 0x0000;
                        this.m_ecTun.Data.ipaddr = IPAddress.Any;
                        this.m_ecTun.Data.Port = 0x0000;

                        this.m_LastConnReqTun = true;

                        /* write new Control Endpoint HPAI */
                        if (!this.m_ecTun.Control.Write(rm.data, CONREQ_HPAI_POS_CTRL)) /* write back the modified reference as it gets initialized new every time (struct) */
                        {
                            return;
                        }
                        /* write new Data Endpoint HPAI */
                        if (!this.m_ecTun.Data.Write(rm.data, CONREQ_HPAI_POS_DATA))
                        {
                            return;
                        }

						m_td.SendDataToTunDev(rm.data);
					}
                    else
                    {
                        /* do not support remotelogging, remoteconfiguration */
                        return;
                    }
                    break;
                case CONNECTIONSTATE_REQUEST:
                    /* replace IP adress (currently unknown) values with the new IP adress */
                    if (!this.m_AnyHPAI.Write(rm.data, CONSTATEREQ_HPAI_POS))
                    {
                        return;
                    }
                    m_td.SendDataToTunDev(rm.data);
                    break;
                // Same rewrite as the state request. The endpoints stay set until the gateway's
                // DISCONNECT_REQUEST or successful DISCONNECT_RESPONSE comes back through
                // SendDataToETS.
                case DISCONNECT_REQUEST:
                    /* replace IP adress (currently unknown) values with the new IP adress */
                    if (!this.m_AnyHPAI.Write(rm.data, DISCONREQ_HPAI_POS))
                    {
                        return;
                    }
                    m_td.SendDataToTunDev(rm.data);
                    break;
                // These need no address rewrite and go to the gateway unchanged. Description
                // requests fall to default and are not forwarded.
                case DISCONNECT_RESPONSE:
                    m_td.SendDataToTunDev(rm.data);
                    break;
                case TUNNELING_REQUEST:
                    m_td.SendDataToTunDev(rm.data);
                    break;
                case TUNNELING_ACK:
                    m_td.SendDataToTunDev(rm.data);
                    break;
                case DEVICE_CONFIGURATION_REQUEST:
                    m_td.SendDataToTunDev(rm.data);
                    break;
                case DEVICE_CONFIGURATION_ACK:
                    m_td.SendDataToTunDev(rm.data);
                    break;
                default:
                    break;
            }
        }
    }
}
