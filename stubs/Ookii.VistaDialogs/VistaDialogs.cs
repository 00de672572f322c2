// Stand-in for Ookii.VistaDialogs, the Vista-style file dialogs, which no package registry here
// serves. Only the members OC4UI calls are here, handed on to Windows Forms' own file dialogs.
using System.Windows.Forms;

namespace Ookii.VistaDialogs
{
    public abstract class VistaFileDialog
    {
        private readonly FileDialog dialog;

        protected VistaFileDialog(FileDialog dialog)
        {
            this.dialog = dialog;
        }

        public string FileName
        {
            get { return dialog.FileName; }
            set { dialog.FileName = value; }
        }

        public string Filter
        {
            get { return dialog.Filter; }
            set { dialog.Filter = value; }
        }

        public int FilterIndex
        {
            get { return dialog.FilterIndex; }
            set { dialog.FilterIndex = value; }
        }

        public string DefaultExt
        {
            get { return dialog.DefaultExt; }
            set { dialog.DefaultExt = value; }
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            return dialog.ShowDialog(owner);
        }

        public void Dispose()
        {
            dialog.Dispose();
        }
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        public VistaOpenFileDialog()
            : base(new OpenFileDialog())
        {
        }

        /// <summary>
        /// The Windows Forms dialog is the down-level one already, so the flag changes nothing.
        /// </summary>
        public VistaOpenFileDialog(bool forceDownlevel)
            : this()
        {
        }
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        public VistaSaveFileDialog()
            : base(new SaveFileDialog())
        {
        }
    }
}
