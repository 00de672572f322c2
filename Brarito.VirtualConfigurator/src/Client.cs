/*
 * Wraps a TCP connection to an IPv4 endpoint that sends ASCII text and receives it either by a
 * blocking Read or by background listening started with StartListen. Background reads append text
 * to a shared buffer guarded by syncBuffer and raise EventDataAvailable once per batch; callers
 * drain the batch with GetAndFlushMessage, which re-arms that event. Connect must come before
 * Send, Read and StartListen. A failed send or a remote close raises EventConnectionLost. Close
 * disposes the instance, so a later Connect returns false without trying.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;


namespace Brarito.VirtualConfigurator
{
    public class Client: IDisposable
    {
        /// <summary>
        /// True once EventDataAvailable has fired for the text now buffered; GetAndFlushMessage
        /// clears it.
        /// </summary>
        private bool eventDataRxNotified = false;
        private bool isConnected = false;
        private bool isDisposed = false;
        private bool isListening = false;
        private NetworkStream ns;
        private string msgReceived = String.Empty;
        private int receiveTimeOut = 1000;
        /// <summary>
        /// Used only by the background read loop; Read allocates its own buffer.
        /// </summary>
        private byte[] responseBuffer = new byte[4096];
        private int sendTimeOut = 1000;
        /// <summary>
        /// syncBuffer guards msgReceived and the notify flag, syncRead serialises Read and
        /// StartListen, and syncWrite serialises Send.
        /// </summary>
        private object syncBuffer   = new Object();
        private object syncRead     = new Object();
        private object syncWrite    = new Object();
        private TcpClient tcpClient;


        public bool IsConnected
        {
            // This reads the socket's own state as of its last operation, not the isConnected
            // field; with no socket (before Connect, after Close) it is false.
            get { return tcpClient != null && tcpClient.Connected; }
        }
        

        /// <summary>
        /// The setter only changes the flag; it starts or stops no read.
        /// </summary>
        public bool IsListening
        {
            get { return isListening; }
            set { isListening = value; }
        }
        

        public string MsgReceived
        {
            get { lock( syncBuffer ) { return msgReceived; } }
        }


        public event EventHandler EventConnectionLost;
        public event EventHandler EventDataAvailable;


        /// <summary>
        /// Both values are in milliseconds; Connect applies them to each new socket, and Read()
        /// uses receiveTimeOut for every call.
        /// </summary>
        public Client( int receiveTimeOut, int sendTimeOut )
        {
            this.receiveTimeOut = receiveTimeOut;
            this.sendTimeOut    = sendTimeOut;
        }


        /// <summary>
        /// After this the instance is disposed, and Connect no longer opens a socket.
        /// </summary>
        public void Close()
        {
            if( tcpClient != null )
            {
                tcpClient.Close();
            }

            ((IDisposable)this).Dispose();
        }


        /// <summary>
        /// Returns false both when already disposed and when the attempt fails; errors after
        /// parsing are logged, not thrown.
        /// </summary>
        public bool Connect( string address, int port )
        {
            if( isDisposed == true )
            {
                return isConnected;
            }

            // A malformed address throws here, before any existing connection is touched.
            IPAddress ip = IPAddress.Parse( address );

            // The previous stream and socket are closed first; if closing throws, the old state is
            // returned and no new attempt is made.
            if( ReleaseNetworkResources() == false )
            {
                return isConnected;
            }

            isConnected = false;
            // Listening on the previous stream ended with it, so StartListen starts a read on the
            // new one.
            isListening = false;

            try
            {
                // InterNetwork restricts the socket to IPv4, so an IPv6 address fails in Connect
                // and ends in the catch below.
                tcpClient = new TcpClient( AddressFamily.InterNetwork );
                tcpClient.ReceiveTimeout = receiveTimeOut;
                tcpClient.SendTimeout    = sendTimeOut;
                tcpClient.Client.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Debug, true );
                tcpClient.Client.SetSocketOption( SocketOptionLevel.Tcp, SocketOptionName.Debug, true );

                tcpClient.Connect( new IPEndPoint( ip, port ) );
                ns = tcpClient.GetStream();

                isConnected = true;
            }
            catch( Exception ex )
            {
                Utility.Log( "Connect", ex.Message );
                Utility.Log( "Connect - exception", ex.StackTrace );
            }

            return isConnected;
        }


        /// <summary>
        /// isDisposed is set first so repeated calls do nothing. The finalizer path (disposing
        /// false) only clears flags and leaves managed objects alone.
        /// </summary>
        protected virtual void Dispose( bool disposing )
        {
            if( isDisposed == false )
            {
                isDisposed = true;

                isConnected = false;
                isListening = false;

                if( disposing == true )
                {
                    ReleaseNetworkResources();
                }
            }
        }


        ~Client()
        {
            Dispose( false );
        }


        void IDisposable.Dispose()
        {
            Dispose( true );
            GC.SuppressFinalize( this );
        }


        /// <summary>
        /// Returns all text gathered since the previous call. For example, chunks "AB" and "CD"
        /// arriving first raise one event, and this returns "ABCD". After disposal it returns an
        /// empty string.
        /// </summary>
        public string GetAndFlushMessage()
        {
            String msg = String.Empty;

            if( isDisposed == false )
            {
                lock( syncBuffer )
                {
                    msg = msgReceived;
                    msgReceived = String.Empty;

                    eventDataRxNotified = false;
                }
            }

            return msg;
        }


        /// <summary>
        /// Runs on a thread-pool thread and holds syncBuffer while event handlers run. A handler
        /// that calls GetAndFlushMessage on the same thread re-enters the lock without blocking.
        /// </summary>
        private void OnDataReady( IAsyncResult ar )
        {
            if( isDisposed == false )
            {
                lock( syncBuffer )
                {
                    // The stream that started this read comes back as state, so it can be told
                    // apart from one opened by a later Connect.
                    NetworkStream ns = (NetworkStream)ar.AsyncState;

                    if( ns != null )
                    {
                        try
                        {
                            int bytes = ns.EndRead( ar );

                            // ASCII decoding turns each byte above 127 into '?'.
                            msgReceived += Encoding.ASCII.GetString( responseBuffer, 0, bytes );

                            if( bytes > 0 )
                            {
                                // Fires only for the first chunk of a batch, so handlers should
                                // drain the whole buffer.
                                if( eventDataRxNotified == false && EventDataAvailable != null )
                                {
                                    eventDataRxNotified = true;
                                    EventDataAvailable( this, null );
                                }

                                // recheck port for incoming data
                                ns.BeginRead( responseBuffer, 0, responseBuffer.Length, OnDataReady, ns );
                                return;
                            }
                        }
                        catch
                        {
                        }

                        // Zero bytes (the remote side closed the connection) or a failed read (the
                        // peer reset it) ends background listening, and the loss is reported,
                        // unless a later Connect has already replaced this stream.
                        if( ns == this.ns )
                        {
                            isConnected = false;
                            isListening = false;
                            if( EventConnectionLost != null )
                            {
                                EventConnectionLost( this, null );
                            }
                        }
                    }
                }
            }
        }


        public string Read()
        {
            try
            {
                return Read( receiveTimeOut );
            }
            catch( Exception ex )
            {
                throw ex;
            }
        }


        /// <summary>
        /// Performs a single read of at most 4096 bytes, so the result may be part of a message; it
        /// is empty if the peer closed. It throws if the wait exceeds timeout or if no stream
        /// exists yet.
        /// </summary>
        public string Read( int timeout )
        {
            const int TCP_PACKET_BUFFER_LEN = 4096;

            lock( syncRead )
            {
                try
                {
                    byte[] responseBuffer = new byte[TCP_PACKET_BUFFER_LEN];
                    int bytes = 0;

                    // The timeout stays set on the stream after this call.
                    ns.ReadTimeout = timeout;
                    bytes = ns.Read( responseBuffer, 0, responseBuffer.Length );

                    return Encoding.ASCII.GetString( responseBuffer, 0, bytes );
                }
                catch( Exception ex )
                {
                    throw ex;
                }
            }
        }


        /// <summary>
        /// Returns true when both objects are closed or were already null. If a Close throws, it
        /// returns false and leaves the remaining references as they were.
        /// </summary>
        private bool ReleaseNetworkResources()
        {
            bool result = false;
            try
            {
                if( ns != null )
                {
                    ns.Close();
                    ns = null;
                }

                if( tcpClient != null )
                {
                    tcpClient.Close();
                    tcpClient = null;
                }

                result = true;
            }
            catch
            { }

            return result;
        }


        /// <summary>
        /// Returns false without writing when no connection is open.
        /// </summary>
        public bool Send( string text )
        {
            bool result = false;

            lock( syncWrite )
            {
                if( tcpClient != null && isConnected == true )
                {
                    // Translate the passed message into ASCII and store it as a Byte array.
                    try
                    {
                        Byte[] data = Encoding.ASCII.GetBytes( text );

                        // Send the message to the connected TcpServer. 
                        ns.Write( data, 0, data.Length );

                        result = true;
                    }
                    catch
                    {
                        // A write failure disposes the whole client before the loss is reported,
                        // so a handler cannot reconnect this instance.
                        Close();
                        if( EventConnectionLost != null )
                        {
                            EventConnectionLost( this, null );
                        }
                    }
                }
            }

            return result;
        }
        

        public bool SendAndFlush( string text )
        {
            bool result = false;

            // ns is checked because a failed Send closes the client and clears the stream.
            if( Send( text ) == true && ns != null )
            {
                ns.Flush();
                result = true;
            }

            return result;
        }


        /// <summary>
        /// Calling this again while a read is pending does nothing. Any failure, such as having no
        /// stream before Connect, is swallowed and isListening stays false.
        /// </summary>
        public void StartListen()
        {
            lock( syncRead )
            {
                if( isListening == false )
                {
                    try
                    {
                        // An infinite timeout lets the background read wait for data indefinitely
                        // instead of ending the loop.
                        ns.ReadTimeout = System.Threading.Timeout.Infinite;
                        ns.BeginRead( responseBuffer, 0, responseBuffer.Length, OnDataReady, ns );
                        isListening = true;
                    }
                    catch
                    { }
                }
            }
        }
    }
}
