/*
 * Starts and stops acquisitions through the OINA acquisition client and reports their progress as
 * ASCII text on the TCP stream of the client connected to ThreadServer. StartAcquire opens a
 * session, attaches the event handlers and starts a run. The handlers then write status messages,
 * and the Finished handler calls StopAcquire to detach the handlers, release the client and
 * disconnect. The session and client sit in static fields, so one acquisition is tracked at a
 * time, and every write goes through the static ThreadServer.stream.
 */
using OINA.Plugin.AcquisitionClient;
using System;
using System.Text;

namespace SystemTrayApp
{
    class AztecControl
    {
        /// <summary>
        /// StartAcquire and TestAcquire overwrite this pair, and StopAcquire releases it without
        /// resetting either field to null.
        /// </summary>
        static Session s_session       = null;
        static IAcquisitionClient s_client = null;

        /// <summary>
        /// Endpoint in host:port form passed to Session.Connect for each new session.
        /// </summary>
        static string ipaddress_str = "127.0.0.1:22201";

        /// <summary>
        /// Prefixes of the messages sent to the TCP client. Progress messages append the percentage
        /// directly, as in Re_AcqProgress42, and finish messages append a comma and an outcome
        /// word.
        /// </summary>
        const string ReturnProgressStr = "Re_AcqProgress";
        const string ReturnAcqFinishedStr = "Re_AcqFinished";
        const string ReturnAcqStartedStr = "Re_AcqStarted";
       

        public bool AcquireElectronImage { get; set; }
        public bool AcquireEdsMap { get; set; }
        public bool AcquireEbsdMap { get; set; }
        public AcquisitionType SelectedAcquisitionType { get; set; }
        public AutoLockMode SelectedAutoLockMode { get; set; }
        public string AcquisitionName { get; set; }
        public string SiteName { get; set; }
        

        /// <summary>
        /// Returns true once StartAcquisition has been called without an exception. Returns false
        /// after writing the exception text to the TCP stream. The run itself ends later and is
        /// reported through the event handlers.
        /// </summary>
        public static bool StartAcquire(string site_name, string acquisition_name, int type)
        {
            try
            {
                s_session = Session.Connect(ipaddress_str);
                s_client = s_session.GetAcquisitionClient();

                s_client.Starting += OnAcquisitionStarting;
                s_client.Finished += OnAcquisitionFinished;
                s_client.ProgressChanged += OnProgressChanged;

                s_client.SiteName = site_name;
                // type is a bit mask: 0x01 adds EBSD, 0x02 adds EDS and 0x04 adds SEM, and other
                // bits are ignored. For example, 5 gives EBSD | SEM, and 0 leaves the type as
                // None.
                s_client.AcquisitionType = AcquisitionType.None;
                if ((type & 0x01)>0) s_client.AcquisitionType |= AcquisitionType.EBSD;
                if ((type & 0x02)>0) s_client.AcquisitionType |= AcquisitionType.EDS;
                if ((type & 0x04)>0) s_client.AcquisitionType |= AcquisitionType.SEM;
                
                s_client.StartAcquisition(acquisition_name);
                return true;
            }
            catch (Exception e)
            {
                 System.Diagnostics.Debug.WriteLine("AztecRemote -- " + e.ToString());
                 byte[] msg = Encoding.ASCII.GetBytes(e.ToString());
                 // If this write also fails, its exception leaves the method instead of returning
                 // false.
                 ThreadServer.stream.Write(msg, 0, msg.Length);
                 return false;
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- StartAcquisition() called...");
            }
        }
        
    /// <summary>
    /// Starts an EBSD run at the client's current site with no name and no event handlers, and
    /// reports failures only to the debug output.
    /// </summary>
    public static void TestAcquire()
        {
            try
            {
                s_session = Session.Connect(ipaddress_str);
                s_client = s_session.GetAcquisitionClient();

                s_client.SiteName = s_client.CurrentSite;
                s_client.AcquisitionType = AcquisitionType.EBSD;
                s_client.StartAcquisition();
            }
            catch(Exception e)
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- " + e.ToString());
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- TestAcquire() called...");
            }
        }

        private static void OnProgressChanged(object sender, ExperimentProgressEventArgs e)
        {
            try
            {
                // Messages carry no terminator, so consecutive progress reports arrive back to
                // back on the stream.
                byte[] msg = Encoding.ASCII.GetBytes(ReturnProgressStr + e.AcquisitionProgress.ProgressPercentage);
                ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- " + ex.ToString());
                byte[] msg = Encoding.ASCII.GetBytes(ex.ToString());
                // A failed or closed stream throws IOException or ObjectDisposedException, so in
                // those cases the error text is not written back to that stream.
                if (!(ex is System.IO.IOException || ex is ObjectDisposedException)) ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- Progress percentage : " + e.AcquisitionProgress.ProgressPercentage + "\n");
            }
        }

        private static void OnAcquisitionStarting(object sender, EventArgs e)
        {
            try
            {
                byte[] msg = Encoding.ASCII.GetBytes(ReturnAcqStartedStr);
                ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- " + ex.ToString());
                byte[] msg = Encoding.ASCII.GetBytes(ex.ToString());
                if (!(ex is System.IO.IOException || ex is ObjectDisposedException)) ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- OnAcquisitionStarting() called...");
            }
        }

        /// <summary>
        /// With force true, the running acquisition is stopped first. With false, as
        /// OnAcquisitionFinished calls it, only the handlers are detached and the client and
        /// session are released.
        /// </summary>
        public static void StopAcquire(bool force = false)
        {
            try
            {
                if (s_client != null)
                {
                    if (force)
                    {
                        s_client.StopAcquisition();
                   }

                    s_client.Starting -= OnAcquisitionStarting;
                    s_client.Finished -= OnAcquisitionFinished;
                }

                if (s_session != null)
                {
                    s_session.ReleaseAcquisitionClient(s_client);
                    Session.Disconnect(s_session);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- " + e.ToString());
                byte[] msg = Encoding.ASCII.GetBytes(e.ToString());
                ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- StopAcquisition() called...");
            }
        }
        
        /// <summary>
        /// Maps the final state to a message: Done gives completed, Error gives error, and any
        /// other state gives unknown. It then tears the session down with StopAcquire(false),
        /// because the run has already ended.
        /// </summary>
        private static void OnAcquisitionFinished(object sender, ExperimentFinishedEventArgs e)
        {
            try
            {
                switch(e.AcquisitionStatus.State)
                {
                    case AcquisitionState.Done:
                        {    
                            byte[] msg = Encoding.ASCII.GetBytes(ReturnAcqFinishedStr + ", completed");
                            ThreadServer.stream.Write(msg, 0, msg.Length);
                        }
                        break;
                    case AcquisitionState.Error:
                        {
                            byte[] msg = Encoding.ASCII.GetBytes(ReturnAcqFinishedStr + ", error");
                            ThreadServer.stream.Write(msg, 0, msg.Length);
                        }
                        break;
                    case AcquisitionState.Undefined:
                    default:
                        {
                            byte[] msg = Encoding.ASCII.GetBytes(ReturnAcqFinishedStr + ", unknown");
                            ThreadServer.stream.Write(msg, 0, msg.Length);
                        }
                        break;
                }

                StopAcquire(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- " + ex.ToString());
                byte[] msg = Encoding.ASCII.GetBytes(ex.ToString());
                if (!(ex is System.IO.IOException || ex is ObjectDisposedException)) ThreadServer.stream.Write(msg, 0, msg.Length);
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("AztecRemote -- OnAcquisitionFinished() called...");
            }
        }
    }
}
