namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// Close server event handler
    /// </summary>
    /// <param name="sender">object instance</param>
    /// <param name="e">CloseServerEventArgs object instance</param>
    public delegate void CloseServerEventHandler(object sender, CloseServerEventArgs e);
}
