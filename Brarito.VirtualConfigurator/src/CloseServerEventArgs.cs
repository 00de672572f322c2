using System;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// Close server event arguments
    /// </summary>
    public class CloseServerEventArgs : EventArgs
    {
        /// <summary>
        /// Bridge instance
        /// </summary>
        private Bridge bridge;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="CloseServerEventArgs"/> class.
        /// </summary>
        /// <param name="bridge">Bridge instance</param>
        public CloseServerEventArgs(Bridge bridge)
        {
            // Null is accepted and stored as given; handlers reading Bridge must allow for it.
            this.bridge = bridge;
        }

        /// <summary>
        /// Gets the bridge.
        /// </summary>
        /// <value>The bridge.</value>
        public Bridge Bridge
        {
            get { return this.bridge; }
        }
    }
}
