using System.Windows.Forms;

namespace upwpm
{
    /// <summary>
    /// The progress dialog of a restore run.
    /// </summary>
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the status text. It may be called from any thread.
        /// </summary>
        public void SetStatus(string status)
        {
            if (InvokeRequired)
            {
                Invoke(new MethodInvoker(delegate { labelStatus.Text = status; }));
            }
            else
            {
                labelStatus.Text = status;
            }
        }
    }
}
