/*
 * Relays traffic between a local socket server, fed by script in a web page, and a TCP client
 * session with a remote web server. Page commands arrive as `<root op="...">` XML fragments.
 * `parse` dispatches each one by its op, runs the matching `do...` method, and sends the resulting
 * Message text back through the server. Data from the remote session is cut into packets ending in
 * "##" and forwarded to the page as LOADOPEN messages, with a timer sending ACK polls between
 * them. Callers construct the bridge, call `DoWork` to start listening, and `Close` it; a `LOGIN`
 * command creates the client and starts polling, and closing tears both sides down and may raise
 * `CloseBrigeEvent`.
 */
namespace Brarito.VirtualConfigurator
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Resources;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Timers;
    using System.Xml;
    using System.Windows.Forms;

    using Brarito.CalraVia.Common.Logger;
    using C1.C1Zip;

    /// <summary>
    /// A class containing methods used as OpenCom bridge
    /// </summary>
    public class Bridge : IDisposable
    {
        #region Variabili globali

        /// <summary>
        /// Types of bridge
        /// </summary>
        private BridgeType bridgeType;

        /// <summary>
        /// Channel name application
        /// </summary>
        private string channelName;

        /// <summary>
        /// Web server client
        /// </summary>
        private Client client;

        /// <summary>
        /// The form parent
        /// </summary>
        private OC4UI formParent;

        /// <summary>
        /// Setted by Dispose
        /// </summary>
        private bool isDisposed = false;

        /// <summary>
        /// If true, the bridge closes the other bridge
        /// </summary>
        private bool notifyToOtherChannel = true;

        /// <summary>
        /// Web server connection poll timer
        /// </summary>
        private System.Timers.Timer pollTimer;

        /// <summary>
        /// Regex command message
        /// </summary>
        private Regex regexCmd;

        /// <summary>
        /// Regex response message
        /// </summary>
        private Regex regexResp;

        /// <summary>
        /// Resources manager
        /// </summary>
        private ResourceManager resourceManager;

        /// <summary>
        /// Responses from bus to be flushed
        /// </summary>
        private string rxBuffer = string.Empty;

        /// <summary>
        /// Jscript servers web socket listener
        /// </summary>
        private Server server;

        /// <summary>
        /// Server receive timeout connection
        /// </summary>
        private int serverReceiveTimeOutConnection = 500;

        /// <summary>
        /// Server write timeout connection
        /// </summary>
        private int serverWriteTimeOutConnection = 500;

        /// <summary>
        /// Objet used for "Read" task
        /// </summary>
        private object syncBridgeActive = new object();

        /// <summary>
        /// Object used for "Logout" task
        /// </summary>
        private object syncCloseClient = new object();

        /// <summary>
        /// Object used for new socket data received task
        /// </summary>
        private object syncEvent = new object();

        /// <summary>
        /// Object used for "Login" task
        /// </summary>
        private object syncListenerActive = new object();

        /// <summary>
        /// Object used for login task
        /// </summary>
        private object syncLoginObject = new object();

        /// <summary>
        /// Object used for "parse" task
        /// </summary>
        private object syncParse = new object();

        /// <summary>
        /// Objet used for read from client task
        /// </summary>
        private object syncReadClientData = new object();

        /// <summary>
        /// Objet used for read from server task
        /// </summary>
        private object syncReadServerData = new object();

        /// <summary>
        /// Xml StringBuilder
        /// </summary>
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// UPnP async answer timeout
        /// </summary>
        private int upnpAsyncAnswerTimeout;

        /// <summary>
        /// IP address of OpenWebServer
        /// </summary>
        private string webServerIpAddr;

        /// <summary>
        /// Oc4Ui port used from jscript
        /// </summary>
        private int webServerPort;

        /// <summary>
        /// Path to configuration file stored in Oc4Ui
        /// </summary>
        private string xmlConfigurationFilePath;

        #endregion

        #region Events and Delegates

        /// <summary>
        /// Invoked when the closing of OpenWebServer is requested
        /// </summary>
        public event CloseServerEventHandler CloseBrigeEvent;

        #endregion

        #region Costruttori e distruttori

        /// <summary>
        /// Initializes a new instance of the Bridge
        /// </summary>
        /// <param name="parent">Form parent</param>
        /// <param name="webServerPort">Web server port</param>
        /// <param name="serverPort">Local server port</param>
        /// <param name="bridgeType">Bridge type</param>
        /// <param name="serverReceiveTimeOutConnection">Server receive timeout connection</param>
        /// <param name="serverWriteTimeOutConnection">Server write timeout connection</param>
        /// <param name="xmlConfigurationFilePath">Path to configuration file stored in Oc4Ui</param>
        /// <param name="serverPollConnectTime">Web server connection poll timer</param>
        /// <param name="upnpAsyncAnswerTimeout">UPnP async answer timeout</param>
        public Bridge(
                OC4UI parent,
                int webServerPort,
                int serverPort,
                BridgeType bridgeType,
                int serverReceiveTimeOutConnection,
                int serverWriteTimeOutConnection,
                string xmlConfigurationFilePath,
                int serverPollConnectTime,
                int upnpAsyncAnswerTimeout)
            : this(bridgeType)
        {
            // The constructor chains to the private constructor first, so `bridgeType`,
            // `channelName` and `resourceManager` are already set when this body runs.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.ctor", "Initialize Bridge component");
            //Set parent Form
            this.formParent = parent;
            // `TopMost` keeps the parent form above other windows; the file dialogs used by the
            // open, save and export commands are run through this form.
            this.formParent.TopMost = true;
            //Imposto la porta remota del WebServer
            this.webServerPort = webServerPort;
            //Memorizzo il path dove si trova il file di configurazione di Oc4Ui
            this.xmlConfigurationFilePath = xmlConfigurationFilePath;
            //Inizializzo l'espressione regolare per deserializzare le risposte ricevute dal dispositivo
            this.regexResp = new Regex(@"(?<CompletePkt>.*?\#\#)|(?<TrunkPkt>.*)", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
            //Inizializzo l'espressione regolare per deserializzare i comandi ricevuti dalla pagina web
            // A self-closing <root .../> opens no element, so a command after it in the same read
            // stays a command of its own.
            this.regexCmd = new Regex("(?<Message>(<root[^>]*(?<!/)>.*?</root>)|(<root.*?/>))", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace);
            //Creo il server per la comunicazione con la pagina web
            this.server = new Server(serverPort);
            //Imposto i timeout di sicurezza per le connessioni da utilizzare
            this.serverReceiveTimeOutConnection = serverReceiveTimeOutConnection;
            // Both timeouts are only handed to each new Client created in `doLogin`, so they apply
            // to sessions opened after construction.
            this.serverWriteTimeOutConnection = serverWriteTimeOutConnection;
            //Inizializzo il timer di polling per la connessione al WebServer
            this.pollTimer = new System.Timers.Timer();
            // The `System.Timers.Timer` interval is in milliseconds, so 5000 gives an ACK poll
            // every five seconds. The timer is neither enabled nor hooked up here; `doLogin`
            // attaches `Elapsed` and enables it only after a successful handshake.
            this.pollTimer.Interval = serverPollConnectTime;
            //Impsto il timeout per le risposte asincrone UPnP
            this.upnpAsyncAnswerTimeout = upnpAsyncAnswerTimeout;
            //Mi metto in ascolto sull'evento di variazione della rete
            NetworkChange.NetworkAvailabilityChanged += this.OnEventNetworkAvailabilityChanged;
        }

        /// <summary>
        /// Prevents a default instance of the Bridge from being created
        /// </summary>
        private Bridge(BridgeType bridgeType)
        {
            // This holds the setup shared by every bridge: type, channel name and resource
            // manager. The public constructor always runs it first.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.ctor", "Initialize Bridge basic component for:" + bridgeType);
            //Assegno il tipo di bridge
            this.bridgeType = bridgeType;
            //Assegno il nome del canale
            if (bridgeType == BridgeType.COMMAND)
            {
                // Only `COMMAND` maps to "COMMAND"; every other `BridgeType` value falls to
                // "MONITOR". The channel name is stamped on every reply sent to the page.
                this.channelName = "COMMAND";
            }
            else
            {
                // Any non-command bridge is treated as the monitor channel here and in the session
                // start sequence chosen at login.
                this.channelName = "MONITOR";
            }
            //Mi inizializzo il resources manager
            this.resourceManager = new ResourceManager("Brarito.VirtualConfigurator.Resources.Export", Assembly.GetExecutingAssembly());
        }

        /// <summary>
        /// Finalizes an instance of the Bridge
        /// </summary>
        ~Bridge()
        {
            // The finalizer passes false, so `Dispose` only sets `isDisposed` and leaves the
            // timer, sockets and events alone, since they may already be finalized.
            this.Dispose(false);
        }

        #endregion

        #region Proprietà

        /// <summary>
        /// Gets channel name
        /// </summary>
        public string ChannelName
        {
            get
            {
                // The value is fixed in the private constructor and never changes afterwards.
                return this.channelName;
            }
        }

        #endregion

        #region Metodi

        /// <summary>
        /// Close a Bridge
        /// </summary>
        public void Close()
        {
            // Goes through the explicit `IDisposable.Dispose`, so `Dispose(true)` runs and
            // finalization is suppressed. A second call does nothing because `isDisposed` is
            // already set.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.Close", "Closing Bridge");
            ((System.IDisposable)this).Dispose();
        }

        /// <summary>
        /// Close Bridge and notify to other channel
        /// </summary>
        /// <param name="notifyToOtherChannel">If true the bridge notify to other channel</param>
        public void Close(bool notifyToOtherChannel)
        {
            // Callers use this overload to control whether the paired bridge is told about the
            // close.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.Close", string.Format("Closing bridge - notify other channel: {0}", notifyToOtherChannel));
            // The flag must be stored before `Close`, because `Dispose` reads it to decide whether
            // to raise `CloseBrigeEvent`. `Close(false)` lets a bridge close without telling the
            // other one again.
            this.notifyToOtherChannel = notifyToOtherChannel;
            this.Close();
        }
        
        /// <summary>
        /// Dispose the Bridge
        /// </summary>
        /// <param name="disposing">Flag for Dispose pattern</param>
        protected virtual void Dispose(bool disposing)
        {
            // Repeated calls, whether from `Close`, the explicit `Dispose` or a re-entrant event
            // handler, do nothing after the first.
            if (!this.isDisposed)
            {
                // The flag is set before any cleanup, so a handler of `CloseBrigeEvent` that
                // closes this bridge again returns at once instead of cleaning up twice.
                this.isDisposed = true;
                // On the finalizer path (`disposing` false) nothing beyond the flag is touched.
                if (disposing)
                {
                    // Dispose other objects owned by this instance.
                    // We cannot call Dispose on objects which we do not own.
                    // We need to detach events of .NET type
                    NetworkChange.NetworkAvailabilityChanged -= this.OnEventNetworkAvailabilityChanged;
                    //Mi libero le risorse dei compoentenei
                    this.pollTimer.Dispose();
                    //Chiudo il lato server
                    if (this.server != null)
                    {
                        // `CloseServer` unhooks the page-side data event, closes the listener and
                        // sets `server` to null, so the bridge cannot be restarted with `DoWork`.
                        this.CloseServer();
                    }
                    //Chiudo il lato client
                    if (this.client != null)
                    {
                        // `CloseClient` also stops and unhooks the poll timer, so no ACK is sent
                        // after this point.
                        this.CloseClient();
                    }
                    //Se è necesasrio notifico la chiusura al bridge destinatario
                    if (this.notifyToOtherChannel == true && this.CloseBrigeEvent != null)
                    {
                        // The event is raised last, after both sockets are closed, and carries
                        // this bridge both as sender and in the args. It is skipped when
                        // `Close(false)` was used or no handler is attached.
                        this.CloseBrigeEvent(this, new CloseServerEventArgs(this));
                    }
                }
            }
        }

        /// <summary>
        /// DoWork for start Bridge listener
        /// </summary>
        public void DoWork()
        {
            // Must be called once after construction for the bridge to receive any page command;
            // before that, incoming data raises no handler here.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.DoWork", "Bridge: start listener for:" + this.bridgeType);
            //Mi metto in ascolto dei comandi ricevuti da jscript
            this.server.EventDataAvailable += this.OnEventServerDataReady;
            // The handler is attached before listening starts, so the first data from the page is
            // not missed.
            this.server.StartListen();
        }

        /// <summary>
        /// Export configuration to csv
        /// </summary>
        /// <param name="fileName">The csv file name</param>
        /// <param name="winHandle">Windows handler parent</param>
        /// <param name="xmlContent">Configuration file contenent</param>
        /// <param name="language">The channel language</param>
        private Message doExportCSV(string fileName, int winHandle, string xmlContent, string language)
        {
            // The result starts as KO, so any exit before the helper's result replaces it reports
            // failure.
            Message    message = new Message(Message.msgStatus.KO);
            XmlDocument xDocument = new XmlDocument();

            // The culture returned here is assigned back to the thread's UI culture on every path
            // out of the method (cancel, error and success), so the language switch does not
            // outlive the call.
            CultureInfo culture = Utilities.SelectThreadLanguage(language);

            try
            {
                // The content is parsed before any dialog is shown, so malformed XML fails
                // straight into the catch without asking the user for a file name.
                xDocument.LoadXml(xmlContent);
                if (string.IsNullOrEmpty(fileName))
                {
                    // `Form.Invoke` runs the dialog on the thread that owns the form, because this
                    // code runs on the socket handler's thread. A null or empty result means the
                    // user cancelled.
                    fileName = (string)this.formParent.Invoke(new OC4FormDelegate(formParent.ExportCSVFileDialog), winHandle);
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    // Cancelling is reported as KO with an explanatory body rather than as an
                    // error.
                    message.Body = "Operazione annullata dall'utente";
                    Thread.CurrentThread.CurrentUICulture = culture;
                    return message;
                }

                // The helper's own Message replaces the KO one, so its status and body become the
                // reply.
                message = ExportHelper.ExportCSV(fileName, xDocument, language);
            }
            catch (Exception ex)
            {
                // If the helper throws, `message` is still the KO object from the start; the body
                // includes the file name, which may be empty if the dialog was never reached.
                message.Body = string.Format("Errore nel salvataggio del file {0}: {1}", fileName, ex.Message);
            }

            Thread.CurrentThread.CurrentUICulture = culture;

            // Logs the text produced by `Create()` for the reply before it is returned to `parse`,
            // which sends it.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.doExportCSV", string.Format("{0}", message.Create()));
            return message;
        }

        /// <summary>
        /// Export configuration to fixed text file
        /// </summary>
        /// <param name="fileName">The fixed text file name</param>
        /// <param name="winHandle">Windows handler parent</param>
        /// <param name="xmlContent">Configuration file contenent</param>
        /// <param name="language">The channel language</param>
        private Message doExportTXT(string fileName, int winHandle, string xmlContent, string language)
        {
            // Follows the same steps as `doExportCSV` but writes through the fixed-text export
            // helper and uses the text-file dialog.
            Message    message = new Message(Message.msgStatus.KO);
            XmlDocument xDocument = new XmlDocument();

            // As in `doExportCSV`, this culture is assigned back to the thread's UI culture before
            // each return.
            CultureInfo culture = Utilities.SelectThreadLanguage(language);
            
            try
            {
                // The XML is parsed before any dialog is shown, so bad content never opens a
                // dialog.
                xDocument.LoadXml(xmlContent);
               
                if (string.IsNullOrEmpty(fileName))
                {
                    // Runs on the form's thread through `Invoke`; an empty answer is treated as a
                    // cancel just below.
                    fileName = (string)this.formParent.Invoke(new OC4FormDelegate(formParent.ExportTXTFileDialog), winHandle);
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    // A cancel returns KO with a message and skips the log line at the end.
                    message.Body = "Operazione annullata dall'utente";
                    Thread.CurrentThread.CurrentUICulture = culture;
                    return message;
                }

                // The helper's Message becomes the reply as returned.
                message = ExportHelper.ExportTXT(fileName, xDocument, language);
            }
            catch (Exception ex)
            {
                // Any exception from parsing, the dialog or the helper becomes a KO reply naming
                // the file.
                message.Body = string.Format("Errore nel salvataggio del file {0}: {1}", fileName, ex.Message);
            }

            // Unlike the CSV path, the log line is written before the culture is restored.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.doExportTXT", string.Format("{0}", message.Create()));
            Thread.CurrentThread.CurrentUICulture = culture;
            return message;
        }

        /// <summary>
        /// Write log message into Brarito logger
        /// </summary>
        /// <param name="applicationName">Application name</param>
        /// <param name="function">Function name</param>
        /// <param name="message">Message to log</param>
        /// <param name="data">Additional informations to log</param>
        /// <returns>Message object</returns>
        private Message doLog(string applicationName, string function, string message, string data)
        {
            // Starts as KO and only turns OK after the logger call returns.
            Message returnValue = new Message(Message.msgStatus.KO);

            try
            {
                // A blank `data` (only whitespace) selects the shorter logger overload. A null
                // `data` throws on `Trim`, and the empty catch below turns that into a silent KO
                // reply.
                if (string.IsNullOrEmpty(data.Trim()))
                {
                    // Three-argument form used when there is nothing extra to record.
                    Utility.LogExt(applicationName, function, message);
                }
                else
                {
                    // `data` is passed untrimmed when it has content.
                    Utility.LogExt(applicationName, function, message, data);
                }

                // Reached only if the logger did not throw.
                returnValue.Status = Message.msgStatus.OK;
            }
            catch
            {
            }

            // Any exception from logging is swallowed, leaving the status KO with an empty body.
            return returnValue;
        }

        /// <summary>
        /// Login sequence with the web server
        /// </summary>
        /// <param name="IP">The IP Address of the web server to connect</param>
        /// <param name="password">Password to calculate response</param>
        /// <returns>A Message object wrapping the process output</returns>
        private Message doLogin(string IP, string password)
        {
            // `syncLoginObject` is also taken by `doLogout` and `doSendOPEN`, so no command can be
            // written while the client is being replaced.
            lock (this.syncLoginObject)
            {
                string ptxt = string.Empty;
                string rx_buf = string.Empty;
                string OpenSeq = string.Empty;
                Message returnMessage = new Message(Message.msgStatus.KO);

                // The network check runs first and outside the try, so an exception from the
                // address lookup reaches `parse`'s handler instead of this method's.
                if (Brarito.VirtualConfigurator.Bridge.isNetworkConnected())
                {
                    try
                    {
                        // A repeated LOGIN closes the old session first. `CloseClient` also
                        // removes the handlers and the poll hook, so they are not attached twice
                        // when added again below.
                        if(this.client!=null)
                               this.CloseClient();
                        
                        //Creo un nuovo client
                        this.client = new Client(this.serverReceiveTimeOutConnection, this.serverWriteTimeOutConnection);

                        //Determino la sequenza di comando di inizio sessione
                        if (this.bridgeType == BridgeType.MONITOR)
                        {
                            // The session start sequence sent after the first ACK depends on
                            // whether this bridge is the monitor or the command channel.
                            OpenSeq = OpenCmd.ID_SEQ_START_SESSION_MON;
                        }
                        else
                        {
                            // Every non-monitor bridge opens a command session.
                            OpenSeq = OpenCmd.ID_SEQ_START_SESSION_CMD;
                        }
                        
                        //Provo la connessione al server
                        if (this.client.Connect(IP, webServerPort))
                        {
                            //Ho instaurato la connessione al server
                            this.webServerIpAddr = IP;
                            //Leggo l'ACK iniziale da OpenWeb
                            if (this.client.Read(30000) == OpenCmd.ACK)
                            {
                                //Ho ricevuto l'ACK iniziale da OpenWeb
                                //Invio il comando di start session a OpenWeb
                                this.client.Send(OpenSeq);
                                //Leggo la risposta di OpenWeb
                                rx_buf = this.client.Read(30000);
                                // After connecting, the code reads the server's initial ACK, sends
                                // the start sequence, and reads a reply. If that reply is the SEQ1
                                // challenge, the response is computed from the password and the
                                // digits taken from SEQ1, sent as SEQ2, and the next reply is
                                // read. A password that is not a valid `long` throws
                                // `FormatException`, which becomes the reply body.
                                if (OpenCmd.IsID_SEQ1(rx_buf))
                                {
                                    //Ho ricevuto SEQ1, calcolo la risposta
                                    ptxt = string.Format("{0}", Crypt.ApplicaAlgoritmo(long.Parse(password), OpenCmd.ExtractDigitsFromSeq1(rx_buf)));
                                    //Ho calcolato SEQ2, invio SEQ2
                                    this.client.Send(OpenCmd.ID_SEQ2(ptxt));
                                    //Leggo la risposta di OpenWeb
                                    rx_buf = this.client.Read(30000);
                                }
                                // The last reply read must be ACK whether or not a challenge was
                                // exchanged; a server that answers the start sequence with ACK
                                // directly is accepted without SEQ1.
                                if (rx_buf == OpenCmd.ACK)
                                {
                                    //Ho ricevuto ACK, avvio l'ascolto del client e il polling
                                    this.client.EventConnectionLost += this.OnEventClientConnectionLost;
                                    // Both client events are hooked before `StartListen`, so no
                                    // data or loss notice arrives unhandled.
                                    this.client.EventDataAvailable += this.OnEventClientDataReady;
                                    // The poll handler is attached on each successful login;
                                    // `CloseClient` detaches it again.
                                    this.pollTimer.Elapsed += this.OnEventPollTimeElapsed;
                                    this.client.StartListen();
                                    // Polling begins only once the client is listening.
                                    this.pollTimer.Enabled = true;
                                    // The body stays empty on success; the page only needs the OK
                                    // status.
                                    returnMessage.Status = Message.msgStatus.OK;
                                }
                                else
                                {
                                    // Any final reply other than ACK is reported as an
                                    // unrecognised password, even when no challenge was sent. The
                                    // client stays assigned, so a later LOGIN closes it first.
                                    returnMessage.Body = "Password di connessione non riconosciuta";
                                }
                            }
                            else
                            {
                                // Covers a missing or different initial ACK within the read wait.
                                returnMessage.Body = "Timeout sulla connessione al server o connessione non riconosciuta";
                            }
                        }
                        else
                        {
                            // `Connect` returned false; `webServerIpAddr` is left unchanged.
                            returnMessage.Body = "Impossibile connettersi al server";
                        }
                    }
                    catch (Exception e)
                    {
                        //Something happened
                        returnMessage.Body = e.Message;
                    }
                }
                else
                {
                    // Reported when the first host address is a loopback address, as checked in
                    // `isNetworkConnected`.
                    returnMessage.Body = "Impossibile effettuare il Login:Connessione non presente";
                }

                // The logged text comes from the reply Message, which never contains the password.
                Utility.Log("Brarito.VirtualConfigurator.Bridge.doLogin", string.Format("{0}", returnMessage.Create()));
                return returnMessage;
            }
        }

        /// <summary>
        /// Logout sequence with the web server
        /// </summary>
        /// <returns>A Message object with status KO in case of exceptions</returns>
        private Message doLogout()
        {
            // Shares the login lock, so a logout cannot interleave with a login or a SENDOPEN
            // write.
            lock (this.syncLoginObject)
            {
                Message returnMessage = new Message(Message.msgStatus.KO);

                if (this.client != null)
                {
                    // `CloseClient` takes its own lock and returns false when the client was
                    // already cleared, for example by `OnEventClientConnectionLost`, which does
                    // not hold the login lock.
                    if (this.CloseClient())
                    {
                        // On success the poll timer is stopped and the client handlers are gone.
                        returnMessage.Status = Message.msgStatus.OK;
                    }
                    else
                    {
                        returnMessage.Body = "Connessione non presente.";
                    }
                }
                else
                {
                    // Logging out without a session is a KO with a message, not an exception.
                    returnMessage.Body = "Impossibile effettuare logout senza una connessione attiva.";
                }

                return returnMessage;
            }
        }
        
        /// <summary>
        /// Open file content
        /// </summary>
        /// <param name="fileName">The configuration file name</param>
        /// <param name="winHandle">Windows handler parent</param>
        private Message doOpenFile(string fileName, int winHandle)
        {
            // Starts as KO; only a successful read sets OK.
            Message returnMessage = new Message(Message.msgStatus.KO);
            string zippedfileName;

            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    // Without a path from the page, the user picks one through a dialog on the
                    // form's thread.
                    fileName = (string)this.formParent.Invoke(new OC4FormDelegate(formParent.OpenFileDialog), winHandle);
                }
                if (!string.IsNullOrEmpty(fileName))
                {
                    // A missing file is reported as invalid instead of throwing into the catch.
                    if (File.Exists(fileName))
                    {
                        // The check uses `ToUpper`, so it ignores case, and it has no dot, so any
                        // name ending in those three letters is read as an archive.
                        if (fileName.ToUpper().EndsWith("MHZ"))
                        {
                            ZipHelper zipHelper = new ZipHelper();

                            // The archive helper returns a memory stream for the entry selected by
                            // "_L3.XML"; the entry's text is then decoded as UTF-8.
                            using (MemoryStream ms = zipHelper.GetStreamFromArchive(fileName, true, "_L3.XML", out zippedfileName))
                            using (TextReader reader = new StreamReader(ms, Encoding.UTF8))
                            {
                                string content = reader.ReadToEnd();
                                // A fresh builder is assigned to the shared `sb` field for each
                                // reply.
                                sb = new StringBuilder();
                                // The body is two param elements, pathName and content, for
                                // example `<param name='pathName'>C:\a.mhz</param><param
                                // name='content'>...</param>`. The file text is appended as is, so
                                // XML in the file becomes markup inside the content param.
                                returnMessage.Body = sb.Append("<param name='pathName'>").Append(fileName).Append("</param>").Append("<param name='content'>").Append(content).Append("</param>").ToString();
                                returnMessage.Status = Message.msgStatus.OK;
                            }
                        }
                        else
                        {
                            // Any other extension is read directly as a UTF-8 text file.
                            using (FileStream f = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                            using (TextReader reader = new StreamReader(f, Encoding.UTF8))
                            {
                                string content = reader.ReadToEnd();
                                sb = new StringBuilder();
                                // Same body shape as the archive case, with the plain file's path.
                                returnMessage.Body = sb.Append("<param name='pathName'>").Append(fileName).Append("</param>").Append("<param name='content'>").Append(content).Append("</param>").ToString();
                                returnMessage.Status = Message.msgStatus.OK;
                            }
                        }
                    }
                    else
                    {
                        // The file did not exist when checked.
                        returnMessage.Body = "Il File selezionato e' invalido";
                    }
                }
                else
                {
                    // An empty dialog answer counts as a cancel.
                    returnMessage.Body = "Operazione annullata dall'utente";
                }
            }
            catch
            {
                // Every failure (archive, I/O or decoding) gives the same generic body; the
                // exception text is not passed on.
                returnMessage.Body = "Impossibile aprire il file";
            }

            // Logs the reply before `parse` sends it.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.doOpenFile", string.Format("{0}", returnMessage.Create()));
            return returnMessage;
        }
                
        /// <summary>
        /// Partial save to file / whole file save
        /// </summary>
        /// <param name="fileName">Il nome del file da salvare</param>
        /// <param name="winHandle">Window handle</param>
        /// <param name="xPath">xPath for node selection</param>
        /// <param name="innerXml">The inner xml to save</param>
        private Message doSaveFile(string fileName, int winHandle, string xPath, string innerXml)
        {
            // The document is used only for a partial save, when an xPath is given.
            XmlDocument document = new XmlDocument();
            Message returnMessage = new Message(Message.msgStatus.KO);
            // It stays empty unless the target is an archive, and later branches test it to choose
            // between archive and plain file.
            string zippedfileName = string.Empty;
            // This drops the first 9 and the last 3 characters of the value. For a 20-character
            // value it keeps characters 9 to 16 (8 characters). A value shorter than 12 characters
            // throws `ArgumentOutOfRangeException` here, before the try, so `parse`'s handler
            // sends the KO reply.
            innerXml = innerXml.Substring(9, innerXml.Length - 12);

            try
            {
                if (string.IsNullOrEmpty(fileName))
                {
                    // As in the other file commands, the dialog runs on the form's thread through
                    // `Invoke`.
                    fileName = (string)this.formParent.Invoke(new OC4FormDelegate(formParent.SaveFileDialog), winHandle);
                }

                if (string.IsNullOrEmpty(fileName))
                {
                    returnMessage.Body = "Operazione annullata dall'utente";
                    // A cancel returns early, so it is not logged.
                    return returnMessage;
                }

                // Here the check includes the dot, so only names ending in ".MHZ" in any case are
                // saved into an archive.
                if (fileName.ToUpper().EndsWith(".MHZ"))
                {
                    zippedfileName = fileName;
                    // For example, "C:\cfg\site.mhz" keeps the archive path and gives `fileName`
                    // "C:\cfg\site_L3.XML". Only its file part, "site_L3.XML", is used as the
                    // entry name.
                    fileName = fileName.Substring(0, fileName.Length - 4) + "_L3.XML";
                }

                // With no xPath the whole value becomes the file content; otherwise it replaces
                // the inner XML of the selected nodes.
                if (string.IsNullOrEmpty(xPath))
                {
                    if (zippedfileName != string.Empty)
                    {
                        using (MemoryStream ms = new MemoryStream())
                        using (TextWriter writer = new StreamWriter(ms, Encoding.UTF8))
                        {
                            //scrittura contenuto file
                            writer.Write(innerXml);
                            // `StreamWriter` buffers, so the flush is needed for the bytes to be
                            // in the memory stream before it is handed to the archive helper.
                            writer.Flush();

                            ZipHelper zipHelper = new ZipHelper();
                            // The text goes into the archive under the derived entry name.
                            zipHelper.AddToArchive(ms, zippedfileName, Path.GetFileName(fileName));
                        }
                    }
                    else
                    {
                        // `File.Create` creates or truncates the file, so any earlier content is
                        // lost.
                        using (FileStream f = File.Create(fileName))
                        using (TextWriter writer = new StreamWriter(f, Encoding.UTF8))
                        {
                            writer.Write(innerXml);
                        }
                    }
                    sb = new StringBuilder();
                    // The reply names the archive when one was used, otherwise the XML file.
                    returnMessage.Body = sb.Append("<param name='pathName'>").Append(zippedfileName != string.Empty ? zippedfileName : fileName).Append("</param>").ToString();
                    returnMessage.Status = Message.msgStatus.OK;
                }
                else
                {
                    // A partial save needs an existing target: the XML file for a plain save, the
                    // archive for an archive save. With no archive the second test gets an empty
                    // path and is false.
                    if ((zippedfileName == string.Empty && File.Exists(fileName)) || File.Exists(zippedfileName))
                    {
                        if (zippedfileName != string.Empty)
                        {
                            ZipHelper zipHelper = new ZipHelper();
                            // The existing entry is read back from the archive so the selected
                            // nodes can be edited in memory.
                            MemoryStream ms = zipHelper.GetStreamFromArchive(zippedfileName, Path.GetFileName(fileName));

                            document.Load(ms);
                        }
                        else
                        {
                            // A plain file is loaded from disk directly.
                            document.Load(fileName);
                        }

                        // An XPath syntax error throws here and lands in the catch below.
                        XmlNodeList selectedNodes = document.SelectNodes(xPath);
                       
                        // A valid expression that selects nothing is reported instead of saving an
                        // unchanged file.
                        if (selectedNodes.Count <= 0)
                        {
                            returnMessage.Body = string.Format("Errore nel salvataggio del file {0}: xPath invalido", fileName);
                        }
                        else
                        {
                            foreach (XmlNode node in selectedNodes)
                            {
                                // Every selected node receives the same fragment; the `InnerXml`
                                // setter parses it, so a malformed fragment throws before anything
                                // is written.
                                node.InnerXml = innerXml;
                            }

                            if (zippedfileName != string.Empty)
                            {
                                // The edited document is serialised to a string first, then
                                // written as UTF-8 into the archive entry.
                                StringWriter stringWriter = new StringWriter();
                                XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
                            
                                document.WriteTo(xmlTextWriter);

                                using (MemoryStream ms = new MemoryStream())
                                using (TextWriter writer = new StreamWriter(ms, Encoding.UTF8))
                                {
                                    writer.Write(stringWriter.ToString());
                                    // The flush moves the buffered text into the memory stream
                                    // before it is added to the archive.
                                    writer.Flush();

                                    ZipHelper zipHelper = new ZipHelper();
                                    // Uses the same entry name as the one read above.
                                    zipHelper.AddToArchive(ms, zippedfileName, Path.GetFileName(fileName));
                                }
                            }
                            else
                            {
                                // A plain target is saved back in place.
                                document.Save(fileName);
                            }

                            sb = new StringBuilder();
                            // Same reply shape as the whole-file save.
                            returnMessage.Body = sb.Append("<param name='pathName'>").Append(zippedfileName != string.Empty ? zippedfileName : fileName).Append("</param>").ToString();
                            returnMessage.Status = Message.msgStatus.OK;
                        }
                    }
                    else
                    {
                        // The message names the derived XML path even when the archive was the
                        // missing file.
                        returnMessage.Body = string.Format("Errore nel salvataggio del file {0}: il file specificato non esiste", fileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any I/O, zip or XML error becomes a KO reply carrying the exception text.
                returnMessage.Body = string.Format("Errore nel salvataggio del file {0}: {1}", fileName, ex.Message);
            }

            // Successful and failed saves are both logged here; only the cancel path skips it.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.doSaveFile", string.Format("{0}", returnMessage.Create()));
            return returnMessage;
        }
        
        /// <summary>
        /// Writes data to the configuration file
        /// </summary>
        /// <param name="openCmdChildNodes">OPEN command child nodes</param>
        private Message doSaveXML(XmlNodeList openCmdChildNodes)
        {
            // It keeps the name last looked at, so the not-found message can report which one
            // failed.
            string currentParamName = string.Empty;
            // It starts true, so an empty node list counts as found and the file is written back
            // unchanged.
            bool foundElement = true;
            Message returnMessage = new Message(Message.msgStatus.KO);

            // The target is the configuration file path given at construction, not a path sent by
            // the page.
            if (!File.Exists(this.xmlConfigurationFilePath))
            {
                returnMessage.Body = string.Format("Il file specificato ({0}) non esiste.", this.xmlConfigurationFilePath);
            }
            else
            {
                XmlDocument configurationFile = new XmlDocument();
                // A load or parse error is not caught in this method; it reaches `parse`'s
                // handler, which replies KO with the exception text.
                configurationFile.Load(this.xmlConfigurationFilePath);

                XmlNode rootNode = configurationFile.DocumentElement;
                foreach (XmlNode openCmdChildNode in openCmdChildNodes)
                {
                    // The first pass only checks that every name exists under a root param, so one
                    // unknown name leaves the file untouched. Each incoming node must carry a name
                    // attribute.
                    currentParamName = openCmdChildNode.SelectSingleNode("@name").Value;
                    if (rootNode.SelectSingleNode(string.Format("//root/param[@name='{0}']", currentParamName)) == null)
                    {
                        foundElement = false;
                        break;
                    }
                }
                if (!foundElement)
                {
                    // Reports the first name that was not found.
                    returnMessage.Body = string.Format("Elemento da aggiornare non trovato ({0}).", currentParamName);
                }
                else
                {
                    try
                    {
                        foreach (XmlNode openCmdChildNode in openCmdChildNodes)
                        {
                            currentParamName = openCmdChildNode.SelectSingleNode("@name").Value;
                            // The second pass scans only direct children of the document element
                            // and updates the first param whose name matches.
                            foreach (XmlNode node in rootNode.ChildNodes)
                            {
                                if (node.LocalName == "param" && node.Attributes["name"].Value == currentParamName)
                                {
                                    // Assigning `InnerText` escapes the value, so markup in it is
                                    // stored as text.
                                    node.InnerText = openCmdChildNode.InnerText;
                                    break;
                                }
                            }
                        }
                        // The file is rewritten only after all values are applied in memory.
                        configurationFile.Save(this.xmlConfigurationFilePath);
                        returnMessage.Status = Message.msgStatus.OK;
                    }
                    catch (Exception e)
                    {
                        // The file is not saved when this error is reported.
                        returnMessage.Body = string.Format("Errore nell'aggiornamento del file {0}: {1}.",
                        this.xmlConfigurationFilePath, e.Message);
                    }
                }
            }
            // Logs the reply for every path through the method.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.doSaveXML", string.Format("{0}", returnMessage.Create()));
            return returnMessage;
        }

        /// <summary>
        /// Send a command to a device
        /// </summary>
        /// <param name="openCmd">The command to send</param>
        /// <returns>A Message object wrapping the process output</returns>
        private Message doSendOPEN(string openCmd)
        {
            // It stays null on success, so `parse` sends no reply for a SENDOPEN that was written.
            // Device answers reach the page later as LOADOPEN messages from
            // `OnEventClientDataReady`.
            Message returnMessage = null;

            // Shares the login lock, so a command cannot be written while `doLogin` or `doLogout`
            // is replacing or closing the client.
            lock (this.syncLoginObject)
            {
                if (Bridge.isNetworkConnected())
                {
                    if (this.client != null)
                    {
                        // `Send` returning false is reported as a write timeout or lost
                        // connection; the client itself is left open.
                        if (!client.Send(openCmd))
                        {
                            returnMessage = new Message(Message.msgStatus.KO) { Body = "Errore di scrittura OPEN. Timeout scaduto o connessione persa" };
                            return returnMessage;
                        }
                    }
                    else
                    {
                        // No LOGIN has succeeded yet, or the session was closed.
                        returnMessage = new Message(Message.msgStatus.KO) { Body = "Connessione con il server web non attiva" };
                        return returnMessage;
                    }
                }
                else
                {
                    // Same loopback-based check as login.
                    returnMessage = new Message(Message.msgStatus.KO) { Body = "Connessione non presente" };
                    return returnMessage;
                }
            }
            // Only reached when the write succeeded, with `returnMessage` still null.
            return returnMessage;
        }

        /// <summary>
        /// Get a list of UPnP devices
        /// </summary>
        /// <param name="koList">KO address list of devices</param>
        /// <param name="upnpAsyncAnswerTimeout">Async UPnP timeout</param>
        /// <returns>A Message object containing a list of UPnP devices</returns>
        private Message doUPnPList(string[] koList, int upnpAsyncAnswerTimeout)
        {
            // The helper is disposed as soon as the list is built; the list itself is built by
            // `ListDevices` using the given timeout.
            using (UPnPHelper upnpHelper = new UPnPHelper())
            {
                return upnpHelper.ListDevices(koList, upnpAsyncAnswerTimeout);
            }
        }

        /// <summary>
        /// Welcome command invoked from javascript
        /// </summary>
        /// <returns>A Message containing network connection status info</returns>
        private Message doWelcome()
        {
            // Reports OK only when the network check passes; the body explains the KO case.
            Message message = new Message(Message.msgStatus.KO);
            if (isNetworkConnected())
            {
                message.Status = Message.msgStatus.OK;
                return message;
            }
            else
            {
                message.Body = "Connessione non presente.";
                return message;
            }
        }

        /// <summary>
        /// Return true if the network is connected
        /// </summary>
        /// <returns>A boolean value</returns>
        private static bool isNetworkConnected()
        {
            // Looks up this host's DNS entry and tests only its first address: a loopback address
            // counts as disconnected. An empty address list throws `IndexOutOfRangeException` to
            // the caller.
            return !IPAddress.IsLoopback(Dns.GetHostEntry(Dns.GetHostName()).AddressList[0]);
        }

        /// <summary>
        /// Hides the connection password in a text to be logged
        /// </summary>
        /// <param name="text">The text to log</param>
        /// <returns>The text without the password value</returns>
        private static string HidePassword(string text)
        {
            // Group 1 captures the opening tag of any element whose name attribute is pwdOpen
            // (single or double quotes), and the text after it up to the next '<' becomes "***".
            // For example, `<param name='pwdOpen'>12345</param>` becomes `<param
            // name='pwdOpen'>***</param>`. Null input is treated as empty.
            return Regex.Replace(text ?? string.Empty, "(name\\s*=\\s*['\"]pwdOpen['\"][^>]*>)[^<]*", "$1***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Manage close client component due to network down
        /// </summary>
        /// <param name="sender">The client component</param>
        /// <param name="e">Event argument</param>
        private void OnEventClientConnectionLost(object sender, EventArgs e)
        {
            // Raised by the client when its connection drops; the page must be told because no
            // reply would otherwise reach it.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventClientConnectionLost", "Bridge connection lost");
            // `syncEvent` serialises loss notices with each other only; `CloseClient` has its own
            // lock against concurrent closes.
            lock (this.syncEvent)
            {
                if (this.client != null)
                {
                    // Closing stops polling and removes the client handlers, so a dead session
                    // sends no further events here.
                    this.CloseClient();
                }
                // The page gets a NETWORK KO on this channel even if the client had already been
                // cleared by another close.
                this.server.Send(new Message("NETWORK", this.channelName, Message.msgStatus.KO, "Connessione chiusa dal server").Create());
            }
        }

        /// <summary>
        /// Mange client messages
        /// </summary>
        /// <param name="sender">The client component</param>
        /// <param name="e">Event argument</param>
        private void OnEventClientDataReady(object sender, System.EventArgs e)
        {
            // Called for each read the client reports; incoming bytes may hold several packets or
            // part of one.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventClientDataReady", "Bridge received data from client component");
            // Reads are handled one at a time, because `rxBuffer` carries a partial packet from
            // one read to the next.
            lock (this.syncReadClientData)
            {   
                //Preparo il messaggio di risposta da inviare da cn_ws a jscript
                Message msg = new Message("LOADOPEN", this.channelName, Message.msgStatus.OK);
                //Analizzo il buffer ricevuto
                if (this.regexResp != null && !string.IsNullOrEmpty(client.MsgReceived))
                {
                    // A NACK is only logged here; it is still forwarded to the page like any other
                    // packet.
                    if (client.MsgReceived == OpenCmd.NACK)
                        Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventClientDataReady", "NACK FOUND!!!!!!!!!!!!!!!!!!!!!!!!!");
                        
                    Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventClientDataReady", string.Format("Bridge client received: {0}", client.MsgReceived));
                    // `GetAndFlushMessage` empties the client's buffer. `regexResp` returns each
                    // run up to and including the first "##" as CompletePkt, and any remainder as
                    // TrunkPkt. For "A##B" the matches are "A##" at index 0, "B" at 3, and an
                    // empty match at the end, which both empty checks skip.
                    foreach (Match match in this.regexResp.Matches(client.GetAndFlushMessage()))
                    {
                        // Only a match at the start of a read can complete a fragment saved from
                        // the previous read.
                        if (match.Index == 0)
                        {
                            if (!string.IsNullOrEmpty(match.Groups["TrunkPkt"].Value))
                            {
                                // A read with no "##" at all is kept whole; reads "AB" then "C##"
                                // send one body, "ABC##".
                                this.rxBuffer += match.Groups["TrunkPkt"].Value;
                            }
                            else if (!string.IsNullOrEmpty(match.Groups["CompletePkt"].Value))
                            {
                                if (!string.IsNullOrEmpty(this.rxBuffer))
                                {
                                    // The saved fragment and the completing part are joined into
                                    // one packet body.
                                    this.rxBuffer += match.Groups["CompletePkt"].Value;
                                    msg.Body = this.rxBuffer;
                                    this.server.Send(msg.Create());
                                    // The buffer is cleared only after the joined packet has been
                                    // sent.
                                    this.rxBuffer = string.Empty;
                                }
                                else
                                {
                                    // With nothing pending, the first packet is sent as it is.
                                    msg.Body = match.Groups["CompletePkt"].Value;
                                    this.server.Send(msg.Create());
                                }
                            }
                        }
                        else
                        {
                            // Packets after the first in a read are always complete on their own.
                            if (!string.IsNullOrEmpty(match.Groups["CompletePkt"].Value))
                            {
                                // Each complete packet is sent as its own LOADOPEN message.
                                msg.Body = match.Groups["CompletePkt"].Value;
                                this.server.Send(msg.Create());
                            }
                            else if (!string.IsNullOrEmpty(match.Groups["TrunkPkt"].Value))
                            {
                                // A trailing part without "##" is kept for the next read; the only
                                // later match after it is the empty end match.
                                this.rxBuffer += match.Groups["TrunkPkt"].Value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Manage OS network events
        /// </summary>
        /// <param name="sender">The zero instance</param>
        /// <param name="e">Event argument</param>
        private void OnEventNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            // Subscribed for the bridge's whole life until `Dispose` detaches it, so it fires even
            // with no session open.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventNetworkAvailabilityChanged", "Network availability changed");
            // The status is read again from `NetworkInterface` instead of from the event args.
            Message.msgStatus status = NetworkInterface.GetIsNetworkAvailable() ? Message.msgStatus.OK : Message.msgStatus.KO;
            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventNetworkAvailabilityChanged", string.Format("Bridge network availability changed - Status: {0}",status));
            // Tells the page about the change; no client is opened or closed here.
            this.server.Send(new Message("NETWORK", this.channelName, status).Create());
        }

        /// <summary>
        /// Send ACK to dev
        /// </summary>
        /// <param name="sender">The zero instance</param>
        /// <param name="e">Event argument</param>
        private void OnEventPollTimeElapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped first, so a slow `Send` cannot overlap the next tick; it is
            // restarted only after a successful ACK.
            this.pollTimer.Stop();
            // Read once: another thread may close the client and null the field meanwhile, and
            // then the session is over and the poll stays stopped.
            Client client = this.client;
            // A missing client means the session has ended, so returning without restarting keeps
            // polling off.
            if (client == null)
            {
                return;
            }

            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventPollTimeElapsed", "Bridge ACK poll");
            /*Mi assicuro che la connessione sia ancora attiva*/
            if (!client.Send(OpenCmd.ACK))
            {
                // A failed ACK tells the page the connection closed and leaves the timer stopped;
                // the client is not closed here.
                if (this.server != null)
                {
                    // Uses the same NETWORK KO text as a lost connection, so the page handles both
                    // alike.
                    Message message = new Message("NETWORK", this.channelName, Message.msgStatus.KO, "Connessione chiusa dal server");
                    Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventPollTimeElapsed", message.Create());
                    this.server.Send(message.Create());
                }
            }
            else
            {
                // The next poll is scheduled only while ACKs keep getting through.
                this.pollTimer.Start();
            }
        }

        /// <summary>
        /// Manage server messages
        /// </summary>
        /// <param name="sender">The server component</param>
        /// <param name="e">Event argument</param>
        private void OnEventServerDataReady(object sender, EventArgs e)
        {
            // Raised when the page side has data; one read may contain several `<root>` commands.
            Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventServerDataReady", "Bridge received data from server component");
            // Page reads are handled one at a time, so commands are executed in arrival order.
            lock (this.syncReadServerData)
            {
                // An empty buffer needs no work.
                if (this.server.MsgReceived != string.Empty)
                {
                    // NUL characters and surrounding whitespace are removed before the text is
                    // checked and parsed.
                    string receivedText = this.server.GetAndFlushMessage().Replace("\0", string.Empty).Trim();

                    // The password is masked before logging, as in every log line written from
                    // page input.
                    Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventServerDataReady", "Bridge received data", HidePassword(receivedText));

                    // Only text starting with `<root ` (any case, at least 6 characters) reaches
                    // `parse`; other text is dropped silently. The conditions short-circuit, so
                    // `parse` runs only after they pass and returns the op of the last command
                    // handled.
                    if (!string.IsNullOrEmpty(receivedText) && receivedText.Length >= 6 && receivedText.Substring(0, 6).ToLower() == "<root " && this.parse(receivedText) == "QUIT")
                    {
                        // QUIT has already been answered inside `parse` before this point.
                        Utility.Log("Brarito.VirtualConfigurator.Bridge.OnEventServerDataReady", "Bridge QUIT command invoked", HidePassword(receivedText));
                        if (Brarito.CalraVia.Common.Logger.Log.IsOpened)
                        {
                            // The shared logger is closed before the bridge, so the close steps
                            // after this run without it.
                            Brarito.CalraVia.Common.Logger.Log.Close();
                        }
                        // Uses the current `notifyToOtherChannel`, so the paired bridge is told
                        // unless an earlier `Close(false)` cleared it.
                        this.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Analize received string from server and does related task
        /// </summary>
        /// <param name="toParse">Stringe da analizzare</param>
        private string parse(string toParse)
        {
            // It holds the op of the command being handled; the error reply and the return value
            // use it.
            string currentOpCommand = string.Empty;
            // One document is reused and reloaded for each command in the read.
            XmlDocument xmlFromServer = new XmlDocument();
            string file = string.Empty;
            // It defaults to 0 when a command carries no appHandle.
            int winHandle = 0;

            // Parsing is serialised as well, so two reads cannot run commands at the same time.
            lock (this.syncParse)
            {
                // Logged with the password masked.
                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge parsing: {0}", HidePassword(toParse)));

                try
                {
                    // `regexCmd` takes either `<root ...>...</root>` (shortest body, across lines)
                    // whose opening tag does not end in "/>", or a self-closing `<root .../>`. For
                    // `<root op='WELCOME'/><root op='LOGOUT'></root>` it yields two commands,
                    // handled in order.
                    foreach (Match match in this.regexCmd.Matches(toParse))
                    {
                        XmlNode node = null;

                        Message msg = null;

                        string xmlOfTheMatch = match.Groups["Message"].Value;

                        // An XML error here aborts the loop, and the catch sends one KO reply.
                        xmlFromServer.LoadXml(xmlOfTheMatch);

                        // The op is upper-cased, so "quit" and "QUIT" match the same case. A root
                        // without `op` throws, and the error reply then carries the previous
                        // command's op or an empty one. An op with no case below gets no reply.
                        currentOpCommand = xmlFromServer.SelectSingleNode("//root/@op").Value.ToUpper();

                        switch (currentOpCommand)
                        {
                            #region QUIT command
                            // QUIT replies OK and returns at once, so later commands in the same
                            // read are not handled and the caller closes the bridge.
                            case "QUIT":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge QUIT command");
                                // The reply is built directly rather than by a `do...` method.
                                msg = new Message("QUIT", this.channelName, Message.msgStatus.OK);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                // Returning here, rather than breaking, is what lets
                                // `OnEventServerDataReady` see "QUIT".
                                return currentOpCommand;
                            #endregion
                            #region SAVEXML command
                            // All param children of the root are passed as the values to update.
                            case "SAVEXML":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge SAVEXML command");
                                // Name checking and writing are done by `doSaveXML` against the
                                // configuration file given at construction.
                                msg = this.doSaveXML(xmlFromServer.SelectNodes("//root/param"));
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region SAVEFILE command
                            case "SAVEFILE":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge SAVEFILE command");
                                // appHandle is optional; when present it must be an integer, or
                                // `GetWinHandle` throws into the catch.
                                node = xmlFromServer.SelectSingleNode("//root/param[@name='appHandle']");
                                if (node != null)
                                {
                                    this.GetWinHandle(out winHandle, node);
                                }
                                node = null;
                                // A missing pathName leaves `file` empty, which makes `doSaveFile`
                                // ask the user through a dialog.
                                if ((node = xmlFromServer.SelectSingleNode("//root/param[@name='pathName']")) == null)
                                {
                                    file = string.Empty;
                                }
                                else
                                {
                                    file = node.InnerText;
                                }
                                // The xPath and value params are required, and a missing one
                                // throws into the catch. The value's inner XML is passed raw, and
                                // `doSaveFile` trims it further.
                                msg = this.doSaveFile(file, winHandle, xmlFromServer.SelectSingleNode("//root/param[@name='xPath']").InnerText, xmlFromServer.SelectSingleNode("//root/param[@name='value']").InnerXml);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region OPENFILE command
                            case "OPENFILE":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge OPENFILE command");
                                // The same optional appHandle handling as SAVEFILE, with
                                // `winHandle` reset to 0 first.
                                node = xmlFromServer.SelectSingleNode("//root/param[@name='appHandle']");
                                winHandle = 0;
                                if (node != null)
                                {
                                    this.GetWinHandle(out winHandle, node);
                                }
                                node = null;
                                // Without pathName the user picks the file in a dialog.
                                if ((node = xmlFromServer.SelectSingleNode("//root/param[@name='pathName']")) == null)
                                {
                                    file = string.Empty;
                                }
                                else
                                {
                                    file = node.InnerText;
                                }
                                // The reply body carries the path and file content built by
                                // `doOpenFile`.
                                msg = this.doOpenFile(file, winHandle);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region EXPORTCSV command
                            case "EXPORTCSV":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge EXPORTCSV command");
                                // appHandle is optional, and `winHandle` is reset to 0 first.
                                node = xmlFromServer.SelectSingleNode("//root/param[@name='appHandle']");
                                winHandle = 0;
                                if (node != null)
                                {
                                    this.GetWinHandle(out winHandle, node);
                                }
                                node = null;
                                // An empty path makes the export show its own save dialog.
                                if ((node = xmlFromServer.SelectSingleNode("//root/param[@name='pathName']")) == null)
                                {
                                    file = string.Empty;
                                }
                                else
                                {
                                    file = node.InnerText;
                                }
                                // The content and language params are required; their inner XML is
                                // passed, so the content keeps its markup.
                                msg = this.doExportCSV(file, winHandle, xmlFromServer.SelectSingleNode("//root/param[@name='content']").InnerXml, xmlFromServer.SelectSingleNode("//root/param[@name='language']").InnerXml);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region EXPORTTXT command
                            case "EXPORTTXT":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge EXPORTTXT command");
                                // The same optional appHandle handling as the CSV export.
                                node = xmlFromServer.SelectSingleNode("//root/param[@name='appHandle']");
                                winHandle = 0;
                                if (node != null)
                                {
                                    this.GetWinHandle(out winHandle, node);
                                }
                                node = null;
                                // An empty path makes the export show its own save dialog.
                                if ((node = xmlFromServer.SelectSingleNode("//root/param[@name='pathName']")) == null)
                                {
                                    file = string.Empty;
                                }
                                else
                                {
                                    file = node.InnerText;
                                }
                                // Same required params as EXPORTCSV; only the output format
                                // differs.
                                msg = this.doExportTXT(file, winHandle, xmlFromServer.SelectSingleNode("//root/param[@name='content']").InnerXml, xmlFromServer.SelectSingleNode("//root/param[@name='language']").InnerXml);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region GETUPNPLIST command
                            case "GETUPNPLIST":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge GETUPNPLIST command");
                                // The whole root text is split on commas into the KO address list.
                                // "a,b" gives two entries, and empty text gives one empty entry.
                                node = xmlFromServer.SelectSingleNode("//root");
                                if (node != null)
                                {
                                    // Uses the UPnP answer timeout given at construction.
                                    msg = this.doUPnPList(node.InnerText.Split(','), this.upnpAsyncAnswerTimeout);
                                }
                                // The check covers a missing root node, in which case no reply is
                                // sent.
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region LOGIN command
                            case "LOGIN":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge LOGIN command");
                                // The IP and pwdOpen params are required; a missing one throws
                                // into the catch, which replies KO.
                                msg = this.doLogin(xmlFromServer.SelectSingleNode("//root/param[@name='IP']").InnerText, xmlFromServer.SelectSingleNode("//root/param[@name='pwdOpen']").InnerText);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region NETWORK command
                            case "NETWORK":
                                // NETWORK always answers KO. The op and channel are given only in
                                // the constructor, so the reply skips the FctName and ChannelName
                                // assignments used elsewhere.
                                msg = new Message("NETWORK", this.channelName, Message.msgStatus.KO);
                                if (msg != null)
                                {
                                    // This case logs with the three-argument form of the logger.
                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge NETWORK command", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region WELCOME command
                            case "WELCOME":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge WELCOME command");
                                // Answers OK only when the network check passes.
                                msg = this.doWelcome();
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region SENDOPEN command
                            case "SENDOPEN":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge SENDOPEN command");
                                // The whole text of the root element is written to the remote
                                // session as one command.
                                msg = this.doSendOPEN(xmlFromServer.SelectSingleNode("//root").InnerText);
                                // `doSendOPEN` returns null after a successful write, so only
                                // failures produce a reply here.
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", String.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region LOGOUT command
                            case "LOGOUT":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge LOGOUT command");
                                // Closes the remote session; the page listener stays open.
                                msg = this.doLogout();
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                            #region LOG command
                            case "LOG":
                                Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", "Bridge LOG command");
                                // All four params must exist, or the catch replies KO. A blank
                                // data param selects the shorter logger call.
                                msg = this.doLog(xmlFromServer.SelectSingleNode("//root/param[@name='applicationName']").InnerText, xmlFromServer.SelectSingleNode("//root/param[@name='function']").InnerText, xmlFromServer.SelectSingleNode("//root/param[@name='message']").InnerText, xmlFromServer.SelectSingleNode("//root/param[@name='data']").InnerText);
                                if (msg != null)
                                {
                                    msg.FctName = currentOpCommand;
                                    msg.ChannelName = this.channelName;

                                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Bridge reply: {0}", msg.Create()));
                                    this.server.Send(msg.Create());
                                }
                                break;
                            #endregion
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends the loop, so commands after the failing one in the same
                    // read are skipped. One KO reply carries the exception text.
                    Message msg = new Message(currentOpCommand, this.channelName, Message.msgStatus.KO)
                    {
                        Body = e.Message
                    };

                    Utility.Log("Brarito.VirtualConfigurator.Bridge.parse", string.Format("Error - Bridge reply: {0}", msg.Create()));
                    this.server.Send(msg.Create());
                }
                // Returns the op of the last command reached, or empty when the read held no
                // match.
                return currentOpCommand;
            }
        }

        /// <summary>
        /// Closes client component
        /// </summary>
        /// <returns>True on success</returns>
        private bool CloseClient()
        {
            Utility.Log("Brarito.VirtualConfigurator.Bridge.CloseClient", "Closing bridge client");

            // `syncCloseClient` is shared with `CloseServer`, so the two sides never close at the
            // same time and concurrent closes of the client cannot both act.
            lock (this.syncCloseClient)
            {
                bool returnValue = false;

                // Returns false when there is no client, so callers such as `doLogout` can tell
                // that nothing was closed.
                if (this.client != null)
                {
                    Utility.Log("Brarito.VirtualConfigurator.Bridge.CloseClient", "Bridge closes client component.");
                    // The timer is disabled and unhooked before the client closes, so no ACK is
                    // sent on a closing socket.
                    this.pollTimer.Enabled = false;
                    this.pollTimer.Elapsed -= this.OnEventPollTimeElapsed;
                    // Both client handlers are removed before `Close`, so the closing client
                    // raises nothing back into the bridge.
                    this.client.EventConnectionLost -= this.OnEventClientConnectionLost;
                    this.client.EventDataAvailable -= this.OnEventClientDataReady;
                    this.client.Close();
                    // Clearing the field is what `OnEventPollTimeElapsed` and `doSendOPEN` check
                    // to tell that the session is over.
                    this.client = null;
                    returnValue = true;
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Closes server component
        /// </summary>
        /// <returns>True on success</returns>
        private bool CloseServer()
        {
            Utility.Log("Brarito.VirtualConfigurator.Bridge.CloseServer", "Closing bridge server");

            // Uses the same lock as `CloseClient`.
            lock (this.syncCloseClient)
            {
                bool returnValue = false;

                if (this.server != null)
                {
                    Utility.Log("Brarito.VirtualConfigurator.Bridge.CloseServer", "Bridge closes server component.");
                    // The handler is removed before closing, so no page data arrives during or
                    // after the close.
                    this.server.EventDataAvailable -= this.OnEventServerDataReady;
                    this.server.Close();
                    // With the field null, later calls return false and `Dispose` skips the
                    // server.
                    this.server = null;
                    returnValue = true;
                }

                return returnValue;
            }
        }

        /// <summary>
        /// Gets window handle from the specified node
        /// </summary>
        /// <param name="winHandle">The window handle value</param>
        /// <param name="node">Xml node containing window handle</param>
        private void GetWinHandle(out int winHandle, XmlNode node)
        {
            // Returns 0 when the node is null.
            winHandle = 0;

            if (node != null)
            {
                // `int.Parse` uses the current culture and throws on non-numeric text, for example
                // "abc". "132456" gives 132456.
                winHandle = int.Parse(node.InnerText);
            }
        }

        #endregion

        #region IDisposable Membri di

        /// <summary>
        /// Dispose the bridge
        /// </summary>
        void IDisposable.Dispose()
        {
            // Call our helper method.
            // Specifying "true" signifies that the object user triggered the cleanup.
            this.Dispose(true);
            // Now suppress finalization on this instance.
            GC.SuppressFinalize(this);
        }

        #endregion

    }
}
