/*
 * Runs the tray-icon side of the program. The constructor builds a notify icon and opens the web
 * console in the browser unless the first command-line argument is "0". The tray menu is rebuilt
 * every time it opens, from the service's current status, and offers Start or Stop, the port
 * dialog and Exit. Form1 and Program also call the static helpers OpenWebConsole, StartService,
 * StopService and GetService. The service helpers find the web server service through GetService
 * and handle its null result. One Form1 instance is shared by the menu handlers, which only focus
 * it while it is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;
using System.ServiceProcess;
using System.IO;
using System.Diagnostics;
using System.ComponentModel;

namespace LASWebServer
{
    class CustomApplicationContext : ApplicationContext
    {
        private NotifyIcon notifyIcon;
        private System.ComponentModel.Container components;
        /// <summary>
        /// The form is created once with the context and reused. Closing a modal form hides it
        /// rather than disposing it, so addPort_Click can show it again, and the port text box
        /// keeps its last contents.
        /// </summary>
        private Form1 form1 = new Form1();

        public CustomApplicationContext()
        {
            InitializeContext();

            // GetCommandLineArgs puts the executable path at index 0, so args[1] is the first real
            // argument. "0" suppresses the browser; any other value, or no argument at all, opens
            // it.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Length > 1)
            {
                if (args[1] != "0")
                {
                    OpenWebConsole();
                }
            }
            else
            {
                OpenWebConsole();
            }
        }

        private void InitializeContext()
        {
            components = new System.ComponentModel.Container();
            // The container owns the icon, so Dispose releases it. The icon image is taken from
            // the running executable's own associated icon.
            notifyIcon = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location),
                Text = "BriveRel Suite Web Console",
                Visible = true,
                BalloonTipIcon = ToolTipIcon.Info,
                BalloonTipText = "BriveRel Suite Web Console",
                BalloonTipTitle = ""
            };

            // Show impactful tips
            notifyIcon.ShowBalloonTip(30000);

            // The menu starts empty and is filled only as it opens, so its Start or Stop entry
            // matches the service status at that moment.
            notifyIcon.ContextMenuStrip.Opening += ContextMenuStrip_Opening;
            notifyIcon.DoubleClick += notifyIcon_DoubleClick;
        }

        void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            openConsole_Click(sender, e);
        }

        void ContextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            // Leaving Cancel false lets the menu appear even though it has no items before its
            // first build.
            e.Cancel = false;
            // This is where we will build our context menu
            BuildContextMenu(notifyIcon.ContextMenuStrip);
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            // Adding the exit menu item is separate from the main building of the menu since we always want it on the menu.
            notifyIcon.ContextMenuStrip.Items.Add("&Exit", null, exitItem_Click);
        }

        void exitItem_Click(object sender, EventArgs e)
        {
            // Any answer other than Yes leaves both the service and the tray icon running.
            string pMsg = "If you exit from the system tray, service will be stopped. You will need to double click the shortcut or logoff and logon the system to access the web console. Do you want to continue ?";
            DialogResult result = MessageBox.Show(pMsg, "BriveRel Suite", MessageBoxButtons.YesNo);
            if (result != DialogResult.Yes)
                return;

            if (form1.Visible)
                form1.Close();

            // The service is stopped without dialogs before ExitThread ends the message loop,
            // which in turn calls ExitThreadCore.
            StopService();
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
        }

        protected override void ExitThreadCore()
        {
            notifyIcon.Visible = false; // should remove lingering tray icon!
            base.ExitThreadCore();
        }

        void BuildContextMenu(ContextMenuStrip contextMenuStrip)
        {
            // Every item is removed, including the separator and Exit entry that the Opening
            // handler added last time, so entries do not pile up across openings.
            while (contextMenuStrip.Items.Count > 0)
            {
                contextMenuStrip.Items.RemoveAt(0);
            }

            contextMenuStrip.Items.Add("&Show User Login", null, openConsole_Click);

            // Add another seperator since this is where we will start our menu building process
            contextMenuStrip.Items.Add(new ToolStripSeparator());


            // A missing service gets a Start entry, the same as a stopped or stopping one. Every
            // other status, such as paused or start pending, gets Stop.
            ServiceController s = GetService("lepideapache");

            if (s != null)
            {
                if (s.Status.Equals(ServiceControllerStatus.Stopped) || s.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    contextMenuStrip.Items.Add("&Start Service", null, startService_Click);
                }
                else
                {
                    contextMenuStrip.Items.Add("&Stop Service", null, stopService_Click);
                }
            }
            else
            {
                contextMenuStrip.Items.Add("&Start Service", null, startService_Click);
            }

            contextMenuStrip.Items.Add("&Port Settings", null, addPort_Click);

        }

        private void openConsole_Click(object sender, EventArgs e)
        {
            // While the port dialog is visible, the click only focuses it. Every menu handler that
            // acts on the service or the dialog uses the same guard.
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }

            OpenWebConsole();
        }

        public static void OpenWebConsole()
        {
            try
            {
                // The config path is the executable path with its file name, in any of three
                // casings, swapped for httpd.conf. For example, C:\App\<exe name>.exe becomes
                // C:\App\httpd.conf.
                string appPath = Application.ExecutablePath;
                string cnfPath = appPath.Replace("BriveRel Suite Web Console.EXE", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.Exe", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.exe", "httpd.conf");

                string port = "";

                if (File.Exists(cnfPath))
                {
                    IEnumerable<string> lines = File.ReadLines(cnfPath);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("Listen "))
                        {
                            port = line;
                            break;
                        }
                    }
                    port = port.Replace("Listen ", "");
                }
                else
                {
                    MessageBox.Show("File " + cnfPath + " does not exists.", "BriveRel Suite");
                    return;
                }

                string consoleUrl = "http://localhost:" + port;
                // Process.Start hands the URL to the shell, which opens the default browser. Any
                // failure in this method is shown in a message box instead of propagating.
                Process.Start(consoleUrl);
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
            }
        }

        private void startService_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }

            StartService(true);
        }

        /// <summary>
        /// bShowMsg drives all dialogs; it is cleared once "does not exist" is shown, so no
        /// success message follows it. An exception, including a 60 second wait timeout, shows its
        /// message only with bShowMsg.
        /// </summary>
        public static void StartService(bool bShowMsg = false)
        {
            try
            {
                ServiceController s = GetService("lepideapache");

                if (s != null)
                {
                    // A service that is still stopping gets up to 60 seconds to reach Stopped
                    // before Start is called, since Start needs a stopped service. A wait that
                    // runs out throws, and the catch reports it.
                    if (s.Status.Equals(ServiceControllerStatus.Stopped) || s.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                    // Refresh reloads the cached status. A service that was already running is
                    // left alone and still counts as success.
                    s.Refresh();
                }
                else
                {
                    if (bShowMsg)
                    {
                        MessageBox.Show("service \"lepideapache\" does not exists.", "BriveRel Suite");
                        bShowMsg = false;
                    }
                }

                if (bShowMsg)
                {
                    MessageBox.Show("Sysazo web server has been started successfully.", "BriveRel Suite");
                }
            }
            catch (Exception e2)
            {
                if (bShowMsg)
                {
                    MessageBox.Show(e2.Message);
                }
            }
        }

        private void addPort_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }

            form1.ShowDialog();
        }


        private void stopService_Click(object sender, EventArgs e)
        {
            if (form1.Visible)
            {
                form1.Focus();
                return;
            }

            StopService(true);
        }

        /// <summary>
        /// Unlike StartService, the success message is shown even when the service is not
        /// installed; as there, an exception shows its message only with bShowMsg.
        /// </summary>
        public static void StopService(bool bShowMsg = false)
        {
            try
            {
                ServiceController s = GetService("lepideapache");

                if (s != null)
                {
                    // A service that is already stopping is not waited on, so the method can
                    // return while it is still shutting down.
                    if (!s.Status.Equals(ServiceControllerStatus.Stopped) && !s.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        s.Stop();
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                    }
                    s.Refresh();
                }

                if (bShowMsg)
                {
                    MessageBox.Show("Sysazo web server has been stopped successfully.", "BriveRel Suite");
                }
            }
            catch (Exception e2)
            {
                if (bShowMsg)
                {
                    MessageBox.Show(e2.Message);
                }
            }
        }


        public static ServiceController GetService(string serviceName)
        {
            // Every installed service is listed and compared by exact, case-sensitive name. A
            // result of null means no match, and every caller here checks for it before use.
            ServiceController[] services = ServiceController.GetServices();

            ServiceController service = null;
            foreach (var item in services)
            {
                if (serviceName == item.ServiceName)
                {
                    service = item;
                    break;
                }
            }

            return service;
        }
    }
}
