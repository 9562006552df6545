/*
 * Runs the tray application as a single instance. It shows the process icon, claims a named mutex,
 * starts the TCP command server on its own thread, and runs a message loop with no main form until
 * Application.Exit is called.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;

namespace SystemTrayApp
{
    static class Program
    {
        public static ThreadServer threadServer;
        
        static Mutex mutex=new Mutex(true, "{8F2H0AP9-B42L-73fd-A8CF-72F8GEU4DE8F}");

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            using (ProcessIcon pi = new ProcessIcon())
            {
                pi.Display();
    
                // With a zero timeout, this call tests the mutex instead of waiting for it. A
                // second instance fails at once and shows the message box instead of starting a
                // server.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    try
                    {
                        threadServer = new ThreadServer();
                        // This is a foreground thread, so the process keeps running until
                        // StartListening returns.
                        Thread skt = new Thread(threadServer.StartServer);
                        skt.Start();

                        Application.Run();
                        mutex.ReleaseMutex();
                    }
                    catch(Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine("AztecRemote -- " + ex.ToString());
                    }
                }
                else
                    MessageBox.Show("AztecRemoteServer is already running.", "GMS Aztec Remote Server", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            System.Diagnostics.Debug.WriteLine("End Aztec Remote Server...");
        }
    }
}
