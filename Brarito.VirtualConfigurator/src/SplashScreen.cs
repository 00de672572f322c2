/*
 * Shows a borderless startup form with the product version, release and build. The constructor
 * picks a language with getlanguage, reads the three numbers from the settings XML named by
 * AppSettingsManager, and fills the labels with prefixes from the UI resource table.
 * SplashScreen_Load then raises Opacity and starts tmrSplash. The first tick lowers Opacity again
 * and closes the form, so the window lasts one timer interval.
 */
using Brarito;
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace Brarito.VirtualConfigurator
{
    /// <summary>
    /// Borderless, topmost startup form. It shows the version and build read from the settings
    /// file, then closes itself after one timer tick.
    /// </summary>
    public class SplashScreen : Form
    {
        private AppSettingsManager AppConfig = new AppSettingsManager();
        private IContainer components;
        private Label label1;
        private Label lblBuild;
        private Label lblCopyright;
        private Label lblVersione;
        /// <summary>
        /// GetString on this table returns null for a missing key, and string.Format prints that as
        /// empty, which leaves just the numbers.
        /// </summary>
        private ResourceManager resourceManager = new ResourceManager("Brarito.VirtualConfigurator.Resources.UI", System.Reflection.Assembly.GetExecutingAssembly());
        private System.Windows.Forms.Timer tmrSplash;

        public SplashScreen()
        {
            this.InitializeComponent();
            // Pixels in the form's back colour become transparent, so only the background image
            // and the labels show. Opacity starts at 0 so the form is not drawn opaque before Load
            // raises it.
            base.TransparencyKey = base.BackColor;
            base.Opacity = 0.0;
            Version version = new Version(Application.ProductVersion);
            CultureInfo culture = Utilities.SelectThreadLanguage(this.getlanguage());
            try
            {
                XDocument document = XDocument.Load(this.AppConfig.XmlConfigurationFilePath);
                // SingleOrDefault gives null when no param has that name, and string.Format prints
                // null as empty. Two params with the same name, or a param without a name
                // attribute, throws. The empty catch then leaves the designer texts.
                string versionNumber = (from maj in document.Descendants("param")
                    where maj.Attribute("name").Value == "VERSION"
                    select maj.Value).SingleOrDefault<string>();
                string releaseNumber = (from min in document.Descendants("param")
                    where min.Attribute("name").Value == "RELEASE"
                    select min.Value).SingleOrDefault<string>();
                string buildNumber = (from bld in document.Descendants("param")
                    where bld.Attribute("name").Value == "BUILD"
                    select bld.Value).SingleOrDefault<string>();
                // With VERSION "4" and RELEASE "2", this shows the localized "Versione" prefix
                // followed by "4.2".
                this.lblVersione.Text = string.Format("{0} {1}.{2}", this.resourceManager.GetString("Versione"), versionNumber, releaseNumber);
                this.lblBuild.Text = string.Format("{0} {1}", this.resourceManager.GetString("Build"), buildNumber);
            }
            catch
            {
            }
            this.lblVersione.ForeColor = Color.FromArgb(242, 111, 33);
            this.lblBuild.ForeColor = Color.FromArgb(242, 111, 33);
            // Replaces the designer text of this label on every start.
            this.lblCopyright.Text = "Copyright CalraVia S.p.A.";
            // The culture from SelectThreadLanguage is assigned only here, after the labels are
            // filled, so the GetString calls above use whatever UI culture the thread had at that
            // point.
            Thread.CurrentThread.CurrentUICulture = culture;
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
        /// Returns the entry in the comma-separated "languages" param that carries the "|DEFAULT"
        /// marker, with the marker removed, e.g. "German|DEFAULT" gives "German". Returns "English"
        /// if the file, the node or the marker is missing.
        /// </summary>
        private string getlanguage()
        {
            XmlDocument document = new XmlDocument();
            try
            {
                // The path is built here under the common application data folder and is not taken
                // from AppConfig.
                document.Load(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\CalraVia\Virtual Configurator\configuration.xml");
                // Entries are split on commas but not trimmed, so " German|DEFAULT" returns "
                // German" with its leading space. The first marked entry wins. A missing node
                // makes SelectSingleNode return null, and the exception that follows falls to the
                // catch.
                foreach (string language in document.SelectSingleNode("//param[@name='languages']").InnerText.Split(",".ToCharArray()))
                {
                    if (language.Contains("|DEFAULT"))
                    {
                        return language.Replace("|DEFAULT", "");
                    }
                }
            }
            catch
            {
            }
            return "English";
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.tmrSplash = new System.Windows.Forms.Timer(this.components);
            this.lblVersione = new Label();
            this.lblBuild = new Label();
            this.lblCopyright = new Label();
            this.label1 = new Label();
            base.SuspendLayout();
            this.lblVersione.AutoSize = true;
            this.lblVersione.BackColor = Color.Transparent;
            this.lblVersione.Font = new Font("Verdana", 8f, FontStyle.Bold);
            this.lblVersione.ForeColor = Color.FromArgb(0xf2, 0x6f, 0x21);
            this.lblVersione.Location = new Point(0x12, 0xa8);
            this.lblVersione.Name = "lblVersione";
            this.lblVersione.Size = new Size(0x40, 13);
            this.lblVersione.TabIndex = 1;
            this.lblVersione.Text = "versione";
            this.lblBuild.AutoSize = true;
            this.lblBuild.BackColor = Color.Transparent;
            this.lblBuild.Font = new Font("Verdana", 8f, FontStyle.Bold);
            this.lblBuild.ForeColor = Color.FromArgb(0xf2, 0x6f, 0x21);
            this.lblBuild.Location = new Point(0x12, 0xb7);
            this.lblBuild.Name = "lblBuild";
            this.lblBuild.Size = new Size(0x27, 13);
            this.lblBuild.TabIndex = 2;
            this.lblBuild.Text = "build";
            this.lblCopyright.Anchor = AnchorStyles.None;
            this.lblCopyright.BackColor = Color.Transparent;
            this.lblCopyright.Font = new Font("Verdana", 7f);
            this.lblCopyright.ForeColor = Color.FromArgb(0xcf, 0xcf, 0xcf);
            this.lblCopyright.Location = new Point(0x131, 0x30);
            this.lblCopyright.Name = "lblCopyright";
            this.lblCopyright.Size = new Size(0x7a, 0x13);
            this.lblCopyright.TabIndex = 3;
            this.lblCopyright.Text = "Copyright Calberix SNC";
            this.lblCopyright.TextAlign = ContentAlignment.TopRight;
            this.label1.Anchor = AnchorStyles.None;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("Verdana", 8f);
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(0xaf, 0xa8);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0xfd, 0x13);
            this.label1.TabIndex = 4;
            this.label1.Text = "Virtual Configurator Software";
            this.label1.TextAlign = ContentAlignment.TopRight;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = SystemColors.Control;
            this.BackgroundImage = Brarito.VirtualConfigurator.Properties.Resources.splash;
            this.BackgroundImageLayout = ImageLayout.Center;
            base.ClientSize = new Size(0x1bd, 0xcf);
            base.ControlBox=false;
            base.Controls.Add(this.label1);
            base.Controls.Add(this.lblCopyright);
            base.Controls.Add(this.lblBuild);
            base.Controls.Add(this.lblVersione);
            this.DoubleBuffered = true;
            base.FormBorderStyle = FormBorderStyle.None;
            base.MaximizeBox=false;
            base.MinimizeBox=false;
            base.Name = "SplashScreen";
            base.ShowIcon=false;
            base.ShowInTaskbar=false;
            base.SizeGripStyle = SizeGripStyle.Hide;
            base.StartPosition = FormStartPosition.CenterScreen;
            base.TopMost=true;
            base.TransparencyKey = SystemColors.Control;
            base.Load += new EventHandler(this.SplashScreen_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        private void SplashScreen_Load(object sender, EventArgs e)
        {
            this.tmrSplash.Tick += new EventHandler(this.tmrSplash_Tick);
            // Only the first tick matters, because it starts the closing.
            this.tmrSplash.Interval = 3000;
            // Setting Enabled and calling Start both start the timer. The interval is in
            // milliseconds, so the tick comes about three seconds after Load.
            this.tmrSplash.Enabled = true;
            this.tmrSplash.Start();
            // The fade runs in a tight loop on the UI thread with no delay, about a thousand steps
            // of 0.001, and ends once Opacity reaches 1.0. It therefore finishes before Load
            // returns.
            while (base.Opacity < 1.0)
            {
                base.Opacity += 0.001;
            }
        }

        public void tmrSplash_Tick(object sender, EventArgs eArgs)
        {
            // The timer is stopped first so it cannot tick again while the form closes.
            this.tmrSplash.Enabled = false;
            this.tmrSplash.Stop();
            // The same tight loop runs in reverse, so the window reaches zero opacity inside this
            // handler and Close follows at once.
            while (base.Opacity > 0.0)
            {
                base.Opacity -= 0.001;
            }
            base.Close();
        }
    }
}
