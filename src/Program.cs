/*
 * Quietly starts the web server service if it is stopped or stopping, then uses a named mutex so
 * that only the first running instance builds the tray context. A later instance only opens the
 * web console, under the same "0" argument rule as the context constructor, and then exits.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Threading;

namespace LASWebServer
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ServiceController s = CustomApplicationContext.GetService("lepideapache");

            if (s != null)
            {
                if (s.Status.Equals(ServiceControllerStatus.Stopped) || s.Status.Equals(ServiceControllerStatus.StopPending))
                {
                    CustomApplicationContext.StartService(false);
                }
            }

            // Name the Mutex however you like. (guid generator)
            bool createdNew;
            // Asking for initial ownership means createdNew is true only in the process that
            // created the mutex. That process then holds it while Application.Run lasts.
            Mutex mutex = new Mutex(true, "{436C3E19-03C7-4d2f-817C-7868E24F16F6}_LASWebServer", out createdNew);


            if (!createdNew)
            {
                string[] args = Environment.GetCommandLineArgs();
                if (args.Length > 1)
                {
                    if (args[1] != "0")
                    {
                        CustomApplicationContext.OpenWebConsole();
                    }
                }
                else
                {
                    CustomApplicationContext.OpenWebConsole();
                }
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ApplicationContext context = new CustomApplicationContext();
            Application.Run(context);

            // The mutex is kept reachable until Run returns so the garbage collector cannot
            // finalize it early and let another instance build its own tray icon.
            GC.KeepAlive(mutex);
        }
    }
}
