using System;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Every relay binds 127.0.0.1:3671, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EIBnetIP_NAT_Support.Tests
{
    /// <summary>
    /// TunDev and LocalServer joined as EnableTunDev joins them, with the test's own UDP sockets
    /// on 127.0.0.1 as the device and as the tool's control and data endpoints.
    /// </summary>
    internal class Relay : IDisposable
    {
        public readonly UdpClient Device = Open();
        public readonly UdpClient ToolCtrl = Open();
        public readonly UdpClient ToolData = Open();
        public readonly TunDev Td;
        public readonly LocalServer Ls;
        private IPEndPoint m_RelayEP;

        public Relay()
        {
            Td = new TunDev((IPEndPoint)Device.Client.LocalEndPoint);
            Ls = new LocalServer(Td);
            Td.ActivateTunDev(Ls);
        }

        public static UdpClient Open()
        {
            UdpClient c = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            c.Client.ReceiveTimeout = 3000;
            return c;
        }

        public static byte[] Frame(ushort service, params byte[] body)
        {
            byte[] f = new byte[6 + body.Length];
            f[0] = 0x06;
            f[1] = 0x10;
            f[2] = (byte)(service >> 8);
            f[3] = (byte)service;
            f[4] = (byte)(f.Length >> 8);
            f[5] = (byte)f.Length;
            body.CopyTo(f, 6);
            return f;
        }

        public static byte[] Hpai(UdpClient c)
        {
            int port = ((IPEndPoint)c.Client.LocalEndPoint).Port;
            return new byte[] { 0x08, 0x01, 127, 0, 0, 1, (byte)(port >> 8), (byte)port };
        }

        public static byte[] Concat(params byte[][] parts)
        {
            byte[] all = new byte[0];
            foreach (byte[] p in parts)
            {
                int n = all.Length;
                Array.Resize(ref all, n + p.Length);
                p.CopyTo(all, n);
            }
            return all;
        }

        /// <summary>
        /// What the socket receives next; the device's receive also learns where the relay sends
        /// from, so that the device can answer.
        /// </summary>
        public byte[] Receive(UdpClient c)
        {
            IPEndPoint ep = null;
            byte[] data = c.Receive(ref ep);
            if (c == Device)
            {
                m_RelayEP = ep;
            }
            return data;
        }

        public static bool Dropped(UdpClient c)
        {
            c.Client.ReceiveTimeout = 500;
            try
            {
                IPEndPoint ep = null;
                c.Receive(ref ep);
                return false;
            }
            catch (SocketException)
            {
                return true;
            }
        }

        public static void FromTool(UdpClient c, byte[] frame)
        {
            c.Send(frame, frame.Length, new IPEndPoint(IPAddress.Loopback, 3671));
        }

        public void FromDevice(byte[] frame)
        {
            Device.Send(frame, frame.Length, m_RelayEP);
        }

        /// <summary>
        /// The tool's CONNECT_REQUEST of the given connection type (3 device management,
        /// 4 tunnel); returns it as the device receives it.
        /// </summary>
        public byte[] Connect(byte conType, UdpClient ctrl, UdpClient data)
        {
            FromTool(ctrl, Frame(0x0205, Concat(Hpai(ctrl), Hpai(data), new byte[] { 0x04, conType, 0x02, 0x00 })));
            return Receive(Device);
        }

        /// <summary>
        /// The device's CONNECT_RESPONSE with its own endpoint; returns it as the tool receives it.
        /// </summary>
        public byte[] Accept(byte chid, byte conType, UdpClient ctrl)
        {
            FromDevice(Frame(0x0206, Concat(new byte[] { chid, 0x00 }, Hpai(Device), new byte[] { 0x04, conType, 0x11, 0xFF })));
            return Receive(ctrl);
        }

        public void AssertToDevice(UdpClient from, byte[] frame)
        {
            FromTool(from, frame);
            Assert.Equal(frame, Receive(Device));
        }

        public void AssertToTool(byte[] frame, UdpClient to)
        {
            FromDevice(frame);
            Assert.Equal(frame, Receive(to));
        }

        public void Dispose()
        {
            Ls.Close();
            Td.Close();
            Device.Close();
            ToolCtrl.Close();
            ToolData.Close();
        }
    }
}
