/*
 * Runs a TCP server on the loopback address that serves one client at a time. StartListen prepares
 * a listener and starts a background thread, which binds it, accepts clients one after another and
 * starts an asynchronous read loop on each accepted stream. Each read decodes UTF-8 into a shared
 * text buffer and raises EventDataAvailable once per batch; the consumer then calls
 * GetAndFlushMessage, which empties the buffer and re-arms the event. Send writes to the current
 * connection, and a newly accepted client closes the one before it. Close or Dispose closes the
 * connection, stops the listener and ends the thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
#region " VirtualShell "
namespace Brarito.VirtualConfigurator
{
    #region " Server "

    /// <summary>
    /// Its state is shared by the listener thread, the read callbacks and outside callers.
    /// syncBuffer guards the text buffer and the notification flag, lockWrite serializes writes,
    /// and lockThis guards thread teardown.
    /// </summary>
    public class Server : IDisposable
    {
        #region " Attributes "

        /// <summary>
        /// Raised with this as sender and null event args, so handlers must not read the args.
        /// </summary>
        public event EventHandler EventDataAvailable;
        /// <summary>
        /// Set when the event is raised and cleared only by GetAndFlushMessage, so at most one
        /// event fires between two flushes.
        /// </summary>
        private bool eventDataRxNotified = false;
        private bool isDisposed = false;
        private bool isListening = false;
        private Thread listenerThread = null;
        private object lockThis = new object();
        private object lockWrite = new object();
        private string msgReceived = string.Empty;
        /// <summary>
        /// Stream of the current client; it is replaced on each accept and is null while no client
        /// is connected.
        /// </summary>
        private NetworkStream ns = null;
        private int port;
        /// <summary>
        /// Holds 1024 * 128 = 131072 bytes, and every BeginRead fills it, so one read delivers at
        /// most that many bytes.
        /// </summary>
        private readonly byte[] readBuffer = new byte[ 1024 * 128 ];
        /// <summary>
        /// Keeps the bytes of a UTF-8 character split between two reads until the rest arrives.
        /// </summary>
        private readonly Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
        /// <summary>
        /// The current client, replaced together with ns on each accept.
        /// </summary>
        private TcpClient sck = null;
        private TcpListener sckListener = null;
        /// <summary>
        /// Guards msgReceived and eventDataRxNotified between the read callbacks and the readers of
        /// the buffer.
        /// </summary>
        private Object syncBuffer = new Object();

        #endregion

        #region " Construction/Destruction "

        /// <summary>
        /// Only stores the port; nothing is bound or opened until StartListen.
        /// </summary>
        public Server(
            int port)
        {
            this.port = port;
        }

        #endregion

        #region " Methods"

        #region " Private "

        #region " SOCKET CONNECTION "

        /// <summary>
        /// Abort listener thread
        /// </summary>
        private void abortListenerThread()
        {
            Utility.Log(
                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                "Server aborts listener thread");
            // isListening is cleared first so the accept loop can exit on its own. Join waits up
            // to 5000 ms (5 s) for that, then Abort is attempted on the same thread object, with
            // its errors swallowed, and the field is cleared.
            lock (lockThis)
            {
                isListening = false;

                if (listenerThread != null)
                {
                    try
                    {
                        listenerThread.Join(5000);
                    }
                    catch { }
                }
                if (listenerThread != null)
                {
                    try
                    {
                        listenerThread.Abort();
                    }
                    catch { }
                }
                listenerThread = null;
            }
        }

        /// <summary>
        /// Async read call-back
        /// </summary>
        /// <param name="ar">Async result</param>
        private void AsyncReadDataCallBack(
            IAsyncResult ar)
        {
            // After disposal a callback does nothing and issues no new read, so the read loop ends
            // here.
            if (!isDisposed)
            {
                // The lock is held through decoding, raising the event and re-issuing the read, so
                // a flush cannot interleave. Handlers run inside the lock, but a C# lock is
                // reentrant, so a handler on this thread can still call GetAndFlushMessage.
                lock (syncBuffer)
                {
                    // This is the stream passed to BeginRead, which can differ from the ns field
                    // once a newer client has replaced it.
                    NetworkStream ns = (NetworkStream)ar.AsyncState;
                    if (ns != null && ns.CanRead)
                    {
                        try
                        {
                            // EndRead returns 0 when the remote side has closed the connection.
                            int nBytes = ns.EndRead(ar);
                            Utility.Log(
                                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                                "Server received " + nBytes + " bytes");
                            // Bytes of a multi-byte character that end a read produce no char yet
                            // and stay in the decoder. Example: a two-byte character split across
                            // reads adds nothing to msgReceived now and is emitted whole with the
                            // next read.
                            char[] chars = new char[utf8Decoder.GetCharCount(readBuffer, 0, nBytes)];
                            msgReceived += new string(chars, 0, utf8Decoder.GetChars(readBuffer, 0, nBytes, chars, 0));
                            Utility.Log(
                                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                                "Server received (UTF8): " + msgReceived);

                            if (nBytes > 0)
                            {
                                // The event fires only when no further bytes are waiting, so a
                                // message that arrives over several reads is announced once, after
                                // the last part.
                                if (!ns.DataAvailable && !eventDataRxNotified)
                                {
                                    this.eventDataRxNotified = true;
                                    this.EventDataAvailable(this, null);
                                }
                                Utility.Log(
                                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                                    "Server restarts async read process");
                                // Re-arms the read on the same stream; this chain of BeginRead
                                // calls is the whole read loop for the connection.
                                ns.BeginRead(readBuffer, 0, readBuffer.Length, new AsyncCallback(AsyncReadDataCallBack), ns);

                            }
                            else
                            {
                                // Client ends connection: nothing was read -> close connection
                                if (msgReceived != string.Empty && !eventDataRxNotified)
                                {
                                    // Text buffered but not yet announced gets one event before
                                    // the connection closes, so the consumer still learns of it.
                                    this.eventDataRxNotified = true;
                                    this.EventDataAvailable(this, null);
                                }
                                Utility.Log(
                                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                                    "Server closes connection upon client disconnection");
                                // Only the current connection is closed; one that a newer client
                                // replaced was closed when that client was accepted.
                                if (ns == this.ns)
                                    CloseConnection();
                            }
                        }
                        catch (Exception ex)
                        {
                            Utility.Log(
                                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                                "Error reading: " + ex.Message);
                            // A read failing on a stream that a newer client already replaced
                            // lands here; the check keeps that failure from closing the new
                            // connection.
                            if (ns == this.ns)
                                CloseConnection();
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Close connection
        /// </summary>
        /// <returns>True/False: OK/Error</returns>
        private bool CloseConnection()
        {
            Utility.Log(
                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                "Server closing connection");
            // Each part is tried separately, so a failure closing the client still lets the stream
            // be closed. The result is false if either part threw, and because of the null checks
            // a second call does nothing.
            bool result = true;
            try
            {
                if (this.sck != null)
                {
                    sck.Close();
                    sck = null;
                }
            }
            catch
            {
                result = false;
            }
            try
            {
                if (this.ns != null)
                {
                    ns.Close();
                    ns = null;
                }
            }
            catch
            {
                result = false;
                // ns is cleared even when Close threw, so Send and SetupListeningChannel
                // afterwards see no stream.
                ns = null;
            }
            return result;
        }

        #endregion

        #endregion

        #region " Protected "

        /// <summary>
        /// Dispose worker
        /// </summary>
        /// <param name="disposing">Disposing?</param>
        protected virtual void Dispose(
            bool disposing)
        {
            // The isDisposed guard makes repeated calls no-ops. The flags are set before teardown,
            // so read callbacks and GetAndFlushMessage stop doing work at once.
            if (!isDisposed)
            {
                isDisposed = true;
                isListening = false;
                // From the finalizer (disposing false) only the flags change, and no other objects
                // are touched.
                if (disposing)
                {
                    CloseConnection();
                    // Stopped first, so the accept the listener thread waits in returns and the
                    // thread ends before abortListenerThread has to wait for it.
                    if (this.sckListener != null)
                    {
                        try
                        {
                            sckListener.Stop();
                            sckListener = null;
                        }
                        catch { }
                    }
                    // Runs last, after the stopped listener has made the blocked accept return.
                    abortListenerThread();
                }
            }
        }

        #endregion

        #region " Public "

        /// <summary>
        /// Closes the listener
        /// </summary>
        public void Close()
        {
            // Logs under a fixed name string instead of reflecting on the method.
            Utility.Log(
                "Brarito.VirtualConfigurator.Server.CloseConnection",
                "Server closes listener");
            ((IDisposable)this).Dispose();
        }

        /// <summary>
        /// An IDisposable member
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            // The finalizer's Dispose(false) is skipped because the full teardown has already run.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~Server()
        {
            Dispose(false);
        }

        /// <summary>
        /// Get Message received on last client and flushes the buffer
        /// </summary>
        /// <returns>Current content of buffer</returns>
        public string GetAndFlushMessage()
        {
            // After disposal this stays empty and the buffer is left untouched.
            string result = string.Empty;
            if (!isDisposed)
            {
                lock (syncBuffer)
                {
                    result = this.msgReceived;
                    this.msgReceived = string.Empty;
                    // Clearing the flag lets the next arriving data raise EventDataAvailable
                    // again.
                    this.eventDataRxNotified = false;
                }
            }
            return result;
        }

        /// <summary>
        /// Worker thread
        /// </summary>
        private void ListenerWorkThread()
        {
            // Set before binding, so IsListening reads true briefly even when the bind then fails.
            isListening = true;
            System.Net.IPEndPoint localEP = new System.Net.IPEndPoint(IPAddress.Loopback, port);
            try
            {
                // Backlog of 1 pending connection. Start runs on this thread, so StartListen has
                // already returned true; if it fails (the port is taken) the thread ends here.
                sckListener.Start(1);
            }
            catch (SocketException)
            {
                // With the flag cleared the accept loop below is never entered and the thread
                // ends.
                isListening = false;
            }
            catch (Exception)
            {
                isListening = false;
            }
            // Checked only between accepts, so clearing the flag takes effect once the blocked
            // accept returns or throws.
            while (isListening)
            {
                try
                {
                    // Blocks until a client connects. The loop then accepts again at once, so a
                    // later client replaces sck and ns, once the previous connection is closed.
                    TcpClient accepted = sckListener.AcceptTcpClient();
                    CloseConnection();
                    this.sck = accepted;
                    Utility.Log(
                        System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                        System.Reflection.MethodInfo.GetCurrentMethod().Name,
                        "Server Listener accepted a new connection");
                    ns = sck.GetStream();
                    Utility.Log(
                        System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                        System.Reflection.MethodInfo.GetCurrentMethod().Name,
                        "Setup listening channel");
                    // Starts the asynchronous read chain on the newly assigned ns.
                    this.SetupListeningChannel();
                }
                catch (Exception ex)
                {
                    // Dispose sets sckListener to null after stopping it, and a call on it then
                    // throws NullReferenceException, which ends the thread. Other exceptions, such
                    // as a stopped listener's blocked accept throwing, go back to the loop test,
                    // where a cleared isListening ends the loop.
                    if (ex is NullReferenceException)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Sends text
        /// </summary>
        /// <param name="text">Text (ANSI)</param>
        /// <returns>Result</returns>
        public bool Send(
            string text)
        {
            bool result = false;

            try
            {
                Utility.Log(
                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    "Server send (+terminator):" + text);
                // Encoded as UTF-8. The array below is one byte longer and a new array is
                // zero-filled, so the extra last byte is a 0 terminator: "AB" gives 2 bytes and is
                // sent as 3, the last one 0.
                byte[] tmpBuffer = Encoding.UTF8.GetBytes(text);
                byte[] buffer = new byte[tmpBuffer.Length + 1];
                Buffer.BlockCopy(
                    tmpBuffer, 0,
                    buffer, 0,
                    tmpBuffer.Length);
                // An exception thrown while encoding or copying is logged here, and the method
                // returns false.
                result = this.Send(buffer);
            }
            catch
            {
                Utility.Log(
                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    "Error sending (+terminator):" + text);
            }
            return result;
        }

        /// <summary>
        /// Sends an array of bytes
        /// </summary>
        /// <param name="buffer">Buffer to send</param>
        /// <returns>Result</returns>
        public bool Send(
            byte[] buffer)
        {
            bool result = false;
            // Serializes writes from several threads so their bytes do not interleave. It is a
            // separate lock from syncBuffer, so sending does not wait on read processing.
            lock (lockWrite)
            {
                // Returns false without throwing while no client is connected.
                if (ns == null || !ns.CanWrite)
                    return result;

                try
                {
                    // A synchronous write on the caller's thread; a write error is logged, and the
                    // method returns false.
                    ns.Write(buffer, 0, buffer.Length);
                    result = true;
                }
                catch
                {
                    Utility.Log(
                        System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                        System.Reflection.MethodInfo.GetCurrentMethod().Name,
                        "Error sending");
                }
            }
            return result;
        }

        /// <summary>
        /// Setup listening channel
        /// </summary>
        /// <returns></returns>
        private bool SetupListeningChannel()
        {
            Utility.Log(
                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                "Entering listening channell setup");
            bool result = false;

            // Without a readable stream no read is started, and the method reports false.
            if (ns == null || !ns.CanRead)
                return result;

            try
            {
                Utility.Log(
                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    "Start async read");
                // The stream is passed as the state object so the callback can tell it apart from
                // a newer connection.
                ns.BeginRead(readBuffer, 0, readBuffer.Length, new AsyncCallback(AsyncReadDataCallBack), ns);
                result = true;
            }
            catch { }
            return result;
        }

        /// <summary>
        /// Start listening at the specified port
        /// </summary>
        /// <returns>True/false: OK/Error</returns>
        public bool StartListen()
        {
            Utility.Log(
                System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                System.Reflection.MethodInfo.GetCurrentMethod().Name,
                "Starting listener");
            bool result = false;
            try
            {
                // Bound to loopback only, so only processes on the same machine can connect.
                sckListener = new TcpListener(new IPEndPoint(IPAddress.Loopback, port));
                // Options are set before the socket is bound, which happens later when Start runs
                // on the listener thread.
                sckListener.Server.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.ReuseAddress, 1);
                sckListener.Server.SetSocketOption(
                    SocketOptionLevel.Socket,
                    SocketOptionName.Debug, true);
                sckListener.Server.SetSocketOption(SocketOptionLevel.Tcp,
                    SocketOptionName.Debug, true);

                listenerThread = new Thread(new ThreadStart(ListenerWorkThread));
                listenerThread.Start();
                // True means only that the thread started; a bind failure on that thread is not
                // reflected here.
                result = true;
                Utility.Log(
                    System.Reflection.MethodInfo.GetCurrentMethod().ReflectedType.ToString() + "." +
                    System.Reflection.MethodInfo.GetCurrentMethod().Name,
                    "Listener started");
            }
            catch { }


            return result;
        }

        #endregion

        #endregion

        #region " Properties "

        /// <summary>
        /// Is listening?
        /// </summary>
        public bool IsListening
        {
            get
            {
                return isListening;
            }
            set
            {
                // Setting false ends the accept loop only after the next accept returns or throws.
                isListening = value;
            }
        }

        /// <summary>
        /// Message received on last read
        /// </summary>
        public string MsgReceived
        {
            get
            {
                // Returns the buffer without clearing it or re-arming the event, unlike
                // GetAndFlushMessage.
                lock (syncBuffer)
                {
                    return msgReceived;
                }
            }
        }

        #endregion
    }

    #endregion

}
#endregion

namespace Brarito.VirtualConfigurator.Properties
{
    /// <summary>
    /// Application settings class with one shared default instance.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0")]
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {

        /// <summary>
        /// Synchronized wraps the instance so it can be used from several threads.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
