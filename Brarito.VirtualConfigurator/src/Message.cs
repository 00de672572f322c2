/*
 * Holds the parts of a function's reply: the function name, the channel the answer returns on, an
 * OK/KO status and an optional body. Create turns them into a one-element XML string. Each
 * constructor first resets every field to empty text and KO, then overwrites only the values it
 * receives, so any field not passed keeps those defaults.
 */
namespace Brarito.VirtualConfigurator
{
    class Message
    {
        #region properties

        private string body;
        /// <summary>
        /// Cdata 
        /// </summary>
        public string Body
        {
            get
            {
                return body;
            }
            set
            {
                this.body = value;
            }
        }

        private string channelName;
        /// <summary>
        /// Canale verso cui viene inviata la risposta
        /// </summary>
        public string ChannelName
        {
            get
            {
                return channelName;
            }
            set
            {
                this.channelName = value;
            }
        }

        private string fctName;
        /// <summary>
        /// Nome funzione
        /// </summary>
        public string FctName
        {
            get
            {
                return fctName;
            }
            set
            {
                this.fctName = value;
            }
        }

        private msgStatus status;
        /// <summary>
        /// Status della risposta della funzione
        /// </summary>
        public msgStatus Status
        {
            get
            {
                return status;
            }
            set
            {
                this.status = value;
            }
        }

        #endregion
        /// <summary>
        /// Create writes the member name, OK or KO, not its number. KO is the value every
        /// constructor sets before applying any status it is given.
        /// </summary>
        public enum msgStatus
        {
            OK = 0,
            KO = 1,
        }

        /// <summary>
        /// Placeholders 0 to 2 take the function name, the channel and the status, and the second
        /// template adds the body as element content. For example, name f, channel c, status OK and
        /// no body give &lt;root op='f' sk='c' status='OK'/&gt;.
        /// </summary>
        private static readonly string RESPONSE = "<root op='{0}' sk='{1}' status='{2}'/>",
                                       RESPONSE_WITH_MSG = "<root op='{0}' sk='{1}' status='{2}'>{3}</root>";

        

        /// <summary>
        /// Costruttore default
        /// </summary>
        public Message()
        {
            // The chained assignment sets fctName to the empty string first, and that value flows
            // on to channelName and body.
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            this.status = msgStatus.KO;
        }

        /// <summary>
        /// Costrutture con solo lo status
        /// </summary>
        public Message(msgStatus status)
        {
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            // The reset to KO is replaced on the next line by the status passed in.
            this.status = msgStatus.KO;

            this.status = status;
        }

        /// <summary>
        /// Costruttore con il body
        /// </summary>
        public Message(string body)
        {
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            this.status = msgStatus.KO;

            // A null or empty body passed here makes Create use the self-closing form.
            this.body = body;
        }

        /// <summary>
        /// Costruttore con nome funzione e canale di ritorno
        /// </summary>
        public Message(string fctName, string channelName)
        {
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            this.status = msgStatus.KO;

            this.fctName = fctName;
            this.channelName = channelName;
        }

        /// <summary>
        /// Costruttore con nome funzione, canale di ritorno e status
        /// </summary>
        public Message(string fctName, string channelName, msgStatus status)
        {
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            this.status = msgStatus.KO;

            this.fctName = fctName;
            this.channelName = channelName;
            this.status = status;
        }

        /// <summary>
        /// Costruttore con tutto 
        /// </summary>
        public Message(string fctName, string channelName, msgStatus status, string body)
        {
            this.body =
            this.channelName =
            this.fctName = string.Empty;
            this.status = msgStatus.KO;

            this.fctName = fctName;
            this.channelName = channelName;
            this.body = body;
            this.status = status;
        }

        /// <summary>
        /// Crea la risposta da ritornare al VirtualConfiguratorManager
        /// </summary>
        public string Create()
        {
            string ret;
            // A null body and a zero-length body both select the template without content, so they
            // produce the same reply.
            if (body != null && body.Length > 0)
            {
                ret = string.Format(RESPONSE_WITH_MSG, fctName, channelName, status.ToString(), body);
            }
            else
            {
                ret = string.Format(RESPONSE, fctName, channelName, status.ToString());
            }
            return ret;
        }
    }
}
