/*
 * Runs the port settings dialog. The constructor fills the text box with the port from the first
 * Listen line of httpd.conf. The OK button validates the entry, checks it against local TCP
 * connections, rewrites that line and restarts the web server service on a worker thread. A 500 ms
 * timer raised on the UI thread polls that thread; once it has ended, the timer handler restores
 * the controls, reports success unless restartFailed was set, and closes the form. workerThread,
 * tmr and restartFailed are the state shared between these steps, and each successful OK click
 * sets all three anew.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.ServiceProcess;
using System.IO;
using System.Threading;

using System.Net.NetworkInformation;


namespace LASWebServer
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs RestartService. tmr_Elapsed treats the thread's end as the signal that the restart
        /// is over.
        /// </summary>
        Thread workerThread;
        System.Timers.Timer tmr;
        /// <summary>
        /// Only the worker thread writes this flag, on failure, and the timer handler reads it
        /// after that thread has ended. It is reset before each restart.
        /// </summary>
        bool restartFailed;

        public Form1()
        {
            InitializeComponent();

            try
            {
                string appPath = Application.ExecutablePath;
                string cnfPath = appPath.Replace("BriveRel Suite Web Console.EXE", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.Exe", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.exe", "httpd.conf");

                string port = "";

                // A missing config file leaves the text box empty with no message, unlike
                // OpenWebConsole, which reports it.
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
                }
                port = port.Replace("Listen ", "");
                textBox1.Text = port;
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
            }

        }

        private void button1_Click(object sender, EventArgs e)
        {
            if (textBox1.Text == "")
            {
                MessageBox.Show("Please provide the port number.", "BriveRel Suite");
                return;
            }

            // check the port is number
            char[] chars = textBox1.Text.ToCharArray();
            // char.IsNumber also accepts numerals outside ASCII, which Convert.ToInt32 rejects.
            // That exception is shown, port stays 0, and the range message follows as well.
            foreach (var item in chars)
            {
                if (!char.IsNumber(item))
                {
                    MessageBox.Show("Please provide a valid port number.", "BriveRel Suite");
                    return;
                }
            }

            // check the port range
            int port = 0;
            try
            {
                port = Convert.ToInt32(textBox1.Text);
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
            }
            // The text box holds at most five characters, so values from 0 to 99999 reach this
            // check. For example, both 70000 and 0 are refused here.
            if (!(port >= 1 && port <= 65535))
            {
                MessageBox.Show("Please provide a valid port number.\r\n(Range 1-65535)", "BriveRel Suite");
                return;
            }

            // Only the local ports of currently active TCP connections are compared. Neither the
            // config file nor the service is touched before this check passes.
            if (!IsPortAvailable(port))
            {
                MessageBox.Show("TCP port is in use.\r\nPlease provide another port number.", "BriveRel Suite");
                return;
            }

            try
            {
                string appPath = Application.ExecutablePath;
                string cnfPath = appPath.Replace("BriveRel Suite Web Console.EXE", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.Exe", "httpd.conf");
                cnfPath = cnfPath.Replace("BriveRel Suite Web Console.exe", "httpd.conf");

                string currListenLine = "";

                if (File.Exists(cnfPath))
                {
                    IEnumerable<string> lines = File.ReadLines(cnfPath);
                    foreach (string line in lines)
                    {
                        if (line.StartsWith("Listen "))
                        {
                            currListenLine = line;
                            break;
                        }
                    }

                    // The typed text is written as entered, so a leading zero, as in 080, is kept
                    // in the file.
                    string newListenLine = "Listen " + textBox1.Text;

                    string text = File.ReadAllText(cnfPath);
                    // Every occurrence of the old Listen line in the file is replaced, not just
                    // the first one; a file without one gets the new line at its top.
                    if (currListenLine == "")
                    {
                        text = newListenLine + Environment.NewLine + text;
                    }
                    else
                    {
                        text = text.Replace(currListenLine, newListenLine);
                    }
                    // The file is rewritten before the restart starts, so a restart that fails
                    // still leaves the new port in the file.
                    File.WriteAllText(cnfPath, text);
                }
                else
                {
                    MessageBox.Show("File " + cnfPath + " does not exists.", "BriveRel Suite");
                    return;
                }
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
                return;
            }

            // The input controls stay disabled or hidden until tmr_Elapsed sees that the worker
            // thread has ended. The form stays open in the meantime.
            textBox1.Enabled = false;
            button1.Visible = false;
            button2.Visible = false;
            label2.Visible = true;

            try
            {
                restartFailed = false;
                // The service restart can take minutes of waiting, so it runs off the UI thread
                // while the form shows its wait label.
                workerThread = new Thread(RestartService);
                workerThread.Start();

                while (!workerThread.IsAlive) ;

                // The timer raises Elapsed through the form, so the handler below runs on the UI
                // thread.
                tmr = new System.Timers.Timer();
                tmr.SynchronizingObject = this;
                tmr.Interval = 500; // 1000 = 1 sec
                tmr.Elapsed += tmr_Elapsed;
                tmr.Start();
            }
            catch (Exception e2)
            {
                MessageBox.Show(e2.Message);
            }
        }

        /// <summary>
        /// A stopped service is started, one still stopping once it has stopped; a running one is
        /// stopped and started so it reads the new port. Each wait may take up to 60 seconds.
        /// </summary>
        private void RestartService()
        {
            try
            {
                ServiceController s = CustomApplicationContext.GetService("lepideapache");

                if (s != null)
                {
                    if (s.Status.Equals(ServiceControllerStatus.Stopped) || s.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                    else
                    {
                        s.Stop();
                        s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(60));
                        s.Start();
                        s.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(60));
                    }
                    s.Refresh();
                }
            }
            catch (Exception e2)
            {
                // The flag is set before the message box, which blocks this thread, so tmr_Elapsed
                // cannot see the thread end and report success as well.
                restartFailed = true;
                MessageBox.Show(e2.Message);
            }
        }

        void tmr_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs every 500 ms until the restart thread has ended, then restores the form and
            // closes it; success is reported only when the restart did not fail.
            if (!workerThread.IsAlive)
            {
                try
                {
                    // Stopping the timer first ends further ticks. The form closes only after its
                    // controls have been restored.
                    tmr.Stop();
                    tmr.Dispose();
                }
                catch (Exception e2)
                {
                    MessageBox.Show(e2.Message);
                }

                label2.Visible = false;
                textBox1.Enabled = true;
                button1.Visible = true;
                button2.Visible = true;

                if (!restartFailed)
                {
                    MessageBox.Show("Port settings updated successfully.", "BriveRel Suite");
                }

                try
                {
                    Close();
                }
                catch (Exception e2)
                {
                    MessageBox.Show(e2.Message);
                }
            }
        }

        public static bool IsPortAvailable(int port)
        {
            bool isAvailable = true;

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            // Active connections
            TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
            foreach (TcpConnectionInformation c in connections)
            {
                // Only the local end of each connection is compared, not the remote one. For
                // example, with an open connection from local port 8080, a check of port 8080
                // returns false.
                if (c.LocalEndPoint.Port == port)
                {
                    isAvailable = false;
                    break;
                }
            }


            return isAvailable;
        }


        private static void StartService()
        {
            CustomApplicationContext.StartService(false);
        }


        private static void StopService()
        {
            CustomApplicationContext.StopService(false);
        }


        private void button2_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Digits and control keys such as Backspace pass, and all other keystrokes are
            // dropped. Pasted text does not raise a KeyPress for each character, so the digit
            // check in button1_Click still applies to it.
            e.Handled = !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar);
        }
    }
}
