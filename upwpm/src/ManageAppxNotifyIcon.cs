using System.Drawing;
using System.Windows.Forms;

namespace upwpm
{
    /// <summary>
    /// The tray icon of a "-run" restore. Text and Exit come from the worker thread; the icon
    /// takes them up on its own thread.
    /// </summary>
    public class ManageAppxNotifyIcon
    {
        private volatile string text = "Updating Store Apps...";
        private volatile bool exit = false;

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        /// <summary>
        /// Shows the icon and runs a message loop on this thread until Exit is called.
        /// </summary>
        public void Create()
        {
            using (NotifyIcon notifyIcon = new NotifyIcon())
            using (Timer timer = new Timer())
            {
                ApplicationContext context = new ApplicationContext();
                notifyIcon.Icon = SystemIcons.Application;
                notifyIcon.Text = text;
                notifyIcon.Visible = true;
                timer.Interval = 200;
                timer.Tick += delegate
                {
                    notifyIcon.Text = text;
                    if (exit)
                    {
                        context.ExitThread();
                    }
                };
                timer.Start();
                Application.Run(context);
                notifyIcon.Visible = false;
            }
        }

        public void Exit()
        {
            exit = true;
        }
    }
}
