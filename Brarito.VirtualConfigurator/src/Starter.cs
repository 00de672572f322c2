using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// Owns the command and monitor bridges and launches the hidden companion application.
    /// </summary>
    public class Starter
    {
        private AppSettingsManager AppConfig;
        private Bridge cmdBridge;
        private Bridge monBridge;

        private OC4UI parent;

        public Starter()
        {
            AppConfig = new AppSettingsManager();
        }

        /// <summary>
        /// The parameterless constructor leaves both bridges null; only this overload creates them,
        /// so DoWork needs it.
        /// </summary>
        public Starter(OC4UI parent)
            : this()
        {
            this.parent = parent;

            // Both bridges share the web server port, the XML configuration path and the UPnP
            // timeout; they differ only in port, type, timeouts and keep-alive time.
            cmdBridge = new Bridge(parent, AppConfig.WebServerPort, AppConfig.CmdConnectionPort, BridgeType.COMMAND, AppConfig.CmdConnectionReceiveTimeOut, AppConfig.CmdConnectionSendTimeOut, AppConfig.XmlConfigurationFilePath, AppConfig.CmdConnectionKeepAliveTime, AppConfig.UPnPAsyncAnswerTimeout);
            monBridge = new Bridge(parent, AppConfig.WebServerPort, AppConfig.MonConnectionPort, BridgeType.MONITOR, AppConfig.MonConnectionReceiveTimeOut, AppConfig.MonConnectionSendTimeOut, AppConfig.XmlConfigurationFilePath, AppConfig.MonConnectionKeepAliveTime, AppConfig.UPnPAsyncAnswerTimeout);
        }

        /// <summary>
        /// Disabilita il pulsante x per chiudere l'applicazione nel momento in cui appare la barra blu su winxp
        /// lampeggia dopo 30 sec quindi è inutile fare la richiesta di close
        /// </summary>
        /// <param name="data">istanza di Process</param>
        public void DisableCloseButtonOnFlashWindow(object data)
        {
            try
            {
                Process appProc = (Process)data;
                // The window exists once the companion waits for input.
                appProc.WaitForInputIdle();
                Utility.DisableCloseButton(Utility.FindWindow(null, appProc.MainWindowTitle));
            }
            catch (Exception ex)
            {
                // Without User32 (off Windows) the companion keeps its button.
                Utility.Log("Brarito.VirtualConfigurator.Starter.DisableCloseButtonOnFlashWindow", ex.Message);
            }
        }

        /// <summary>
        /// Avvia lo XmlConfigurationManager
        /// </summary>
        public void DoWork()
        {
            // "app.n" is passed as the command line argument to the companion application.
            ProcessStartInfo startInfo = new ProcessStartInfo(AppConfig.GUIPath, "app.n");

            // Lancia l'applicazione nascosta
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Takes everything before the last backslash; GUIPath must contain a backslash or
            // Substring throws on index -1.
            startInfo.WorkingDirectory = AppConfig.GUIPath.Substring(0, AppConfig.GUIPath.LastIndexOf(@"\"));

            // Both bridges report closure to the same handler, which shuts the other bridge and
            // exits the application.
            cmdBridge.CloseBrigeEvent += new CloseServerEventHandler(OnCloseServer);
            monBridge.CloseBrigeEvent += new CloseServerEventHandler(OnCloseServer);

            Trace.WriteLine("Activate CMD Bridge");
            Trace.Flush();
            cmdBridge.DoWork();
            Trace.WriteLine("Activate MON Bridge");
            Trace.Flush();
            // Both bridges are started before the companion application so its connections have
            // something to reach.
            monBridge.DoWork();

            try
            {
                Process appProc = Process.Start(startInfo);

                // per disabilitare il pulsante x per chiudere l'applicazione nel momento in cui appare la barra blu su winxp
                ParameterizedThreadStart startThread = new ParameterizedThreadStart(DisableCloseButtonOnFlashWindow);
                // The thread receives the Process; a failed start is logged, leaving the bridges
                // running with no companion.
                new Thread(startThread).Start(appProc);
            }
            catch (Exception ex)
            {
                Utility.Log("Brarito.VirtualConfigurator.Starter.DoWork", ex.Message);
            }
        }

        private void OnCloseServer(object sender, CloseServerEventArgs e)
        {
            Trace.WriteLine("Closing Server");
            Trace.Flush();

            // Each bridge is unsubscribed before the other is closed, so the Close(false) it
            // triggers does not re-enter this handler.
            if (cmdBridge != null)
            {
                cmdBridge.CloseBrigeEvent -= new CloseServerEventHandler(OnCloseServer);
                // Closes only the bridge that did not raise the event; the one raising it is
                // already closing.
                if (e.Bridge == monBridge)
                {
                    Trace.WriteLine("Closing Server: CMD channel");
                    Trace.Flush();
                    cmdBridge.Close(false);
                }
            }

            if (monBridge != null)
            {
                monBridge.CloseBrigeEvent -= new CloseServerEventHandler(OnCloseServer);
                if (e.Bridge == cmdBridge)
                {
                    Trace.WriteLine("Closing Server: MON channel");
                    Trace.Flush();
                    monBridge.Close(false);
                }
            }

            Trace.Flush();
            Application.Exit();
        }

        public Bridge CmdBridge
        {
            get { return cmdBridge; }
        }

        public Bridge MonBridge
        {
            get { return monBridge; }
        }
    }
}
