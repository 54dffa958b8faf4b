using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using System.Threading;

namespace DALVINIA.Communication
{
    /// <summary>
    /// Binds a UDP socket and starts a receiver thread and a worker thread; derived classes handle
    /// each datagram in OnReceiveUDPData on the worker thread.
    /// </summary>
    public abstract class UDP_Com
    {
        /// <summary>
        /// Datagrams longer than this are not delivered whole, and ReceiveFrom raises a
        /// SocketException that ends the receiver thread.
        /// </summary>
        private const Int16 UDP_COM_RBUFFER_SIZE = 1024;
        public event OnReceiveError ErrorHandlers;

        private Socket m_sock;
        private IPEndPoint m_local_ep;
        private Thread m_receiverthread;
        private Thread m_receiverworkingthread;
        private Thread m_ErrorThread;

        private bool m_ExitNow;
        private bool m_ReceiverThreadExit;
        private bool m_ReceiverWorkingThreadExit;


        private bool IsConnected;

        // receiver queue
        private Queue m_ReceiverQueue;

        Mutex mut;
        AutoResetEvent are;

        byte[] m_rbuff = new byte[UDP_COM_RBUFFER_SIZE];

        /// <summary>
        /// Unconnected mode: only the SendData overload taking an endpoint sends anything.
        /// </summary>
        public UDP_Com(IPEndPoint LocalEndpoint)
        {
            CommonConstructor(LocalEndpoint);
            IsConnected = false;
        }

        /// <summary>
        /// Connected mode: only the SendData overload without an endpoint sends anything; the
        /// socket also receives only from this remote endpoint.
        /// </summary>
        public UDP_Com(IPEndPoint LocalEndpoint, IPEndPoint RemoteEndpoint)
        {
            CommonConstructor(LocalEndpoint);
            m_sock.Connect(RemoteEndpoint);
            IsConnected = true;
        }

        public void Close()
        {
            // The flag is set before closing the socket so the receiver treats the interrupted
            // receive as a normal shutdown and raises no error.
            m_ExitNow = true;
            m_sock.Close();
            while ((!m_ReceiverThreadExit) || (!m_ReceiverWorkingThreadExit))
                Thread.Sleep(100);
        }


        protected void SendData(byte[] data)
        {
            if (IsConnected)
            {
                try
                {
                    m_sock.Send(data);
                }
                catch (SocketException)
                {
                    // A refused datagram can show on the next send as well (Linux); it is
                    // reported like a receive error, unless the receiver has ended already.
                    if (!m_ExitNow)
                    {
                        SendError();
                    }
                }
            }
        }

        protected void SendData(byte[] data, IPEndPoint RemoteEndpoint)
        {
            // Silently does nothing on a connected socket.
            if (!IsConnected)
            {
                m_sock.SendTo(data, RemoteEndpoint);
            }
        }

        private void CommonConstructor(IPEndPoint lep)
        {
            mut = new Mutex();
            are = new AutoResetEvent(false);

            m_ReceiverQueue = new Queue();

            m_ExitNow = false;
            m_ReceiverThreadExit = false;
            m_sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            m_local_ep = lep;
            // Bind must come before the threads start, since ReceiveFrom needs a bound socket.
            m_sock.Bind(m_local_ep);
            m_receiverthread = new Thread(ReceiverThread);
            m_receiverworkingthread = new Thread(ReceiverWorkingThread);
            m_receiverthread.Start();
            m_receiverworkingthread.Start();
        }

        private UDP_Com()
        {
        }


        private void ReceiverThread()
        {
            try
            {
                while (!m_ExitNow)
                {
                    Int16 received;
                    EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
                    UDP_RMessage rm;

                    // Blocks until a datagram arrives or the socket is closed.
                    received = (Int16)m_sock.ReceiveFrom(m_rbuff, UDP_COM_RBUFFER_SIZE, SocketFlags.None, ref ep);
                    rm.SenderEP = (IPEndPoint)ep;
                    if (received > 0)
                    {
                        // The data is copied because the shared receive buffer is reused by the
                        // next receive.
                        rm.data = new byte[received];
                        for (Int16 i = 0; i < received; i++)
                        {
                            rm.data[i] = m_rbuff[i];
                        }
                        // Enqueue and signal under the mutex so the worker cannot miss the event
                        // between its queue check and its wait.
                        mut.WaitOne();
                        m_ReceiverQueue.Enqueue(rm);
                        are.Set();   // inform threadworking thread...data received
                        mut.ReleaseMutex();
                    }
                }
            }
            catch (SocketException se)
            {
                switch (se.ErrorCode)
                {
                    case 1:
                    case 2:
                    // no error - just timeout
                    break;

                    case 10004:
                    // Blocking call interrupt (from closing socket) that was 
                    // occurring in receive thread
                    if (!m_ExitNow)
                    {
                    // generate an error, blocking call was interrupted
                    // but we have not closed the socket!
                        SendError();
                    }
                    break;

                    default:
                    // Mono ends the receive of a closed socket with another code (10060), so
                    // after Close no error is raised for it either.
                    if (!m_ExitNow)
                    {
                        SendError();
                    }
                    break;
                }
            }
            // Whatever ended the loop, the exit flag is set and the worker is woken so it can
            // finish as well.
            m_ExitNow = true;
            are.Set();
            m_ReceiverThreadExit = true;
        }



        private void ReceiverWorkingThread()
        {
            while (true)
            {
                mut.WaitOne();
                while ((!m_ExitNow) && (m_ReceiverQueue.Count == 0)) // remains in wait state until there is something
                // in the reception queue, or when the main thread is closing
                // the client
                {
                    mut.ReleaseMutex();  // release mutex so m_receiverthread can add some messages to the queue
                    are.WaitOne();  // wait until there is something in the queue
                    mut.WaitOne();  // and wait until the mutex is locked again...
                }
                // On exit, messages still queued are dropped.
                if (m_ExitNow)
                {
                    mut.ReleaseMutex();
                    m_ReceiverWorkingThreadExit = true;
                    return;
                }
                else
                {
                    UDP_RMessage rec_message = (UDP_RMessage)m_ReceiverQueue.Dequeue();
                    // The mutex is released before the handler runs, so a slow handler does not
                    // block the receiver.
                    mut.ReleaseMutex();
                    
                    OnReceiveUDPData(rec_message);
                }
            }
        }

        private void SendError()
        {
            // Handlers run on their own thread so that subscribers do not block the receiver
            // thread.
            m_ErrorThread = new Thread(ErrorThread);
            m_ErrorThread.Start();
        }

        private void ErrorThread()
        {
            // An error raised before any subscriber is attached is dropped.
            if (ErrorHandlers != null)
            {
                ErrorHandlers();
            }
        }

        protected abstract void OnReceiveUDPData(UDP_RMessage rm);

        public delegate void OnReceiveError();
    }
}
