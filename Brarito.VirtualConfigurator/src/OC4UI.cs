/*
 * Presents file open and save dialogs from a hidden, minimized form that has no taskbar button. It
 * also toggles the shared logger and shows or hides a tray icon. The constructor builds the
 * components first and then hands the form to a Starter, calling its DoWork before returning. Each
 * dialog method picks its owner window the same way and returns the chosen path, or an empty
 * string on cancel, on a non-NT platform or on any exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Resources;
using System.Windows.Forms;
using Brarito.CalraVia.Common.Logger;

namespace Brarito.VirtualConfigurator
{
    public class OC4UI : Form
    {
        private IContainer components;
        /// <summary>
        /// Owner window used by the dialog methods when the caller passes 0; while it is 0, the
        /// form's own handle is used instead.
        /// </summary>
        private int flashhWndHandle;
        private bool log;
        private NotifyIcon notifyIcon1;
        private Starter starter;
        private Ookii.VistaDialogs.VistaOpenFileDialog vistaOpenFileDialog;
        private Ookii.VistaDialogs.VistaSaveFileDialog vistaSaveFileDialog;

        public OC4UI()
        {
            this.InitializeComponent();
            // Starter receives the form only after InitializeComponent, so the dialogs and tray
            // icon already exist when DoWork runs.
            this.starter = new Starter(this);
            this.starter.DoWork();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Asks for a CSV target path and returns it, or an empty string. The shared save dialog is
        /// reconfigured on each call, so settings from the other save methods do not carry over.
        /// </summary>
        public string ExportCSVFileDialog(int winHandle)
        {
            string fileName = string.Empty;
            try
            {
                // Dialogs are only shown on NT-family Windows; anywhere else the empty fileName is
                // returned at once.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return fileName;
                }
                this.vistaSaveFileDialog.Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
                this.vistaSaveFileDialog.FilterIndex = 1;
                this.vistaSaveFileDialog.DefaultExt = "CSV";
                this.vistaSaveFileDialog.FileName = string.Empty;                
                // Owner choice, for example: winHandle 500 uses 500; winHandle 0 with
                // flashhWndHandle 900 uses 900; both 0 uses this form's Handle.
                if (this.vistaSaveFileDialog.ShowDialog(new Win32Handle((winHandle == 0) ? ((this.flashhWndHandle == 0) ? ((int)this.Handle) : this.flashhWndHandle) : winHandle)) == DialogResult.OK)
                {
                    return this.vistaSaveFileDialog.FileName;
                }
                return string.Empty;
            }
            catch
            {
            }
            // Reached only when an exception was swallowed, and fileName is still empty at that
            // point.
            return fileName;
        }
        /// <summary>
        /// Same flow as ExportCSVFileDialog, with a text-file filter and a TXT default extension.
        /// </summary>
        public string ExportTXTFileDialog(int winHandle)
        {
            string fileName = string.Empty;
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return fileName;
                }
                this.vistaSaveFileDialog.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                this.vistaSaveFileDialog.FilterIndex = 1;
                this.vistaSaveFileDialog.DefaultExt = "TXT";
                this.vistaSaveFileDialog.FileName = string.Empty;
                if (this.vistaSaveFileDialog.ShowDialog(new Win32Handle((winHandle == 0) ? ((this.flashhWndHandle == 0) ? ((int)this.Handle) : this.flashhWndHandle) : winHandle)) == DialogResult.OK)
                {
                    return this.vistaSaveFileDialog.FileName;
                }
                return string.Empty;
            }
            catch
            {
            }
            return fileName;
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(OC4UI));
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.vistaOpenFileDialog = new Ookii.VistaDialogs.VistaOpenFileDialog();
            this.vistaSaveFileDialog = new Ookii.VistaDialogs.VistaSaveFileDialog();
            base.SuspendLayout();
            this.notifyIcon1.Icon = (Icon)resources.GetObject("notifyIcon1.Icon");
            this.notifyIcon1.Text = "VirtualConfigurator";
            this.vistaOpenFileDialog.FileName = "vistaOpenFileDialog1";
            this.vistaOpenFileDialog.Filter = null;
            this.vistaSaveFileDialog.Filter = null;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(0x112, 0xea);
            base.Icon = (Icon)resources.GetObject("$this.Icon");
            base.Name = "OC4UI";
            base.ShowInTaskbar = false;
            this.Text = "OC4";
            base.WindowState = FormWindowState.Minimized;
            base.Load += new EventHandler(this.OnFormLoad);
            base.ResumeLayout(false);
        }
        /// <summary>
        /// Hides the form as soon as it loads, so only the tray icon and the dialogs it owns can
        /// appear.
        /// </summary>
        private void OnFormLoad(object sender, EventArgs e)
        {
            base.Visible = false;
        }

        /// <summary>
        /// Returns the path of a chosen MHZ or XML file, or an empty string. Filter index 1
        /// preselects the MHZ entry.
        /// </summary>
        public string OpenFileDialog(int winHandle)
        {
            string fileName = string.Empty;
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return fileName;
                }
                // A new open dialog is created on every call, replacing (and releasing) the
                // previous one.
                this.vistaOpenFileDialog.Dispose();
                this.vistaOpenFileDialog = new Ookii.VistaDialogs.VistaOpenFileDialog(true);
                this.vistaOpenFileDialog.Filter = "MHZ files (*.MHZ)|*.mhz|XML files (*.xml)|*.xml|All files (*.*)|*.*";
                this.vistaOpenFileDialog.FilterIndex = 1;
                this.vistaOpenFileDialog.DefaultExt = "MHZ";
                this.vistaOpenFileDialog.FileName = string.Empty;
                if (this.vistaOpenFileDialog.ShowDialog(new Win32Handle((winHandle == 0) ? ((this.flashhWndHandle == 0) ? ((int)this.Handle) : this.flashhWndHandle) : winHandle)) == DialogResult.OK)
                {
                    fileName = this.vistaOpenFileDialog.FileName;
                }
                else
                {
                    fileName = string.Empty;
                }                
                // The path has already been copied into fileName, so clearing the dialog's
                // FileName does not change the result.
                this.vistaOpenFileDialog.FileName = string.Empty;
            }
            catch
            {
            }
            return fileName;
        }

        /// <summary>
        /// Same flow as the export methods, but only MHZ files are offered.
        /// </summary>
        public string SaveFileDialog(int winHandle)
        {
            string fileName = string.Empty;
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return fileName;
                }
                this.vistaSaveFileDialog.Filter = "MHZ files (*.MHZ)|*.mhz";
                this.vistaSaveFileDialog.FilterIndex = 1;
                this.vistaSaveFileDialog.DefaultExt = "MHZ";
                this.vistaSaveFileDialog.FileName = string.Empty;
                if (this.vistaSaveFileDialog.ShowDialog(new Win32Handle((winHandle == 0) ? ((this.flashhWndHandle == 0) ? ((int)this.Handle) : this.flashhWndHandle) : winHandle)) == DialogResult.OK)
                {
                    return this.vistaSaveFileDialog.FileName;
                }
                return string.Empty;
            }
            catch
            {
            }
            return fileName;
        }

        public int FlashhWndHandle
        {
            get
            {
                return this.flashhWndHandle;
            }
            set
            {
                this.flashhWndHandle = value;
            }
        }
        /// <summary>
        /// Setting true opens the shared log once, labelled with this assembly's name and major,
        /// minor and build version numbers. Setting false closes it. Each branch checks IsOpened
        /// first, so setting the same value again does nothing to the log.
        /// </summary>
        public bool Log
        {
            get
            {
                return this.log;
            }
            set
            {
                this.log = value;
                if ((this.log == true) && (Brarito.CalraVia.Common.Logger.Log.IsOpened == false))
                {
                    Brarito.CalraVia.Common.Logger.Log.Open(FileSystemHelper.LogPath, Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().GetName().Version.Major, Assembly.GetExecutingAssembly().GetName().Version.Minor, Assembly.GetExecutingAssembly().GetName().Version.Build);
                }
                if ((this.log == false) && (Brarito.CalraVia.Common.Logger.Log.IsOpened == true))
                {
                    Brarito.CalraVia.Common.Logger.Log.Close();
                }
            }
        }
        /// <summary>
        /// Reads and writes the tray icon's visibility directly, and stores no copy of its own.
        /// </summary>
        public bool SystemTrayVisible
        {
            get
            {
                return this.notifyIcon1.Visible;
            }
            set
            {
                this.notifyIcon1.Visible = value;
            }
        }
    }
}
