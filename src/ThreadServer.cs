/*
 * Accepts TCP connections on port 5500 one at a time and turns the ASCII commands from each
 * connection into AztecControl calls. StartServer blocks in the accept and read loops on its own
 * thread. StopServer, called from the UI thread, stops the listener and closes the socket so those
 * blocking calls end. The accepted connection's stream is stored in the static stream field, so
 * acquisition events are reported to whichever client is connected when they fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SystemTrayApp
{
    public class ThreadServer
    {
        AztecControl aztec = new AztecControl();

        const string CommandAcquisitionStart = "CM_StartAcquire";
        const string CommandAcquisitionStop = "CM_StopAcquire";
        const string ReturnUnknownCommand = "UnknownCommand";

        const char delimiter = ',';

        bool keepAlive = true;

        TcpListener tcpServer;
        TcpClient clientSocket;
        public static NetworkStream stream;

        public void StartServer()
        {
            StartListening();
        }

        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw, which ends StartListening
        /// through its outer catch. If no client has connected yet, clientSocket is null and Close
        /// throws into the catch below, after the listener has already stopped.
        /// </summary>
        public void StopServer()
        {
            try
            {
                keepAlive = false;

                tcpServer.Stop();
                clientSocket.Close();
                System.Threading.Thread.Sleep(200);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
            }
            finally
            {

            }
        }

        void StartListening()
        {
            try
            {
                // Binds to the first IPv4 address listed for the host name, or to the loopback
                // address if there is none.
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress ip = IPAddress.Parse("127.0.0.1");
                foreach (IPAddress ipp in host.AddressList)
                    if (ipp.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = ipp;
                        break;
                    }

                tcpServer = new TcpListener(ip, 5500);
                tcpServer.Start();

                while(keepAlive)
                {
                    System.Diagnostics.Debug.WriteLine("\n=================\n\nWaiting for a connection...");

                    clientSocket = tcpServer.AcceptTcpClient();
                    System.Diagnostics.Debug.WriteLine("Connection accepted...");
                    stream = clientSocket.GetStream();

                    int rec = 0;
                    byte[] bytes = new byte[1024 * 2];
                    try
                    {
                        // Read returns 0 when the peer closes the connection, which ends this
                        // loop. Each read of up to 2048 bytes is parsed on its own, and no bytes
                        // carry over to the next read.
                        while ((rec = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            string data = Encoding.ASCII.GetString(bytes, 0, rec);

                            System.Diagnostics.Debug.WriteLine("Data received..." + data + "\n");
                             while (data.Length > 0)
                            {
                                if (data.IndexOf(CommandAcquisitionStart) > -1)
                                {
                                    // The whole buffer is split on commas, so fields 1 to 3 are
                                    // the site, the name and the type. For
                                    // CM_StartAcquire,siteA,run1,7 the type is the character code
                                    // of '7', which is 55, and that sets all three mask bits.
                                    string[] command_string = data.Split(delimiter);
                                    foreach (string cs in command_string) System.Diagnostics.Debug.WriteLine(cs);

                                    var result = AztecControl.StartAcquire(command_string[1], command_string[2], Convert.ToInt16(command_string[3][0]));             
                                   
                                    // Drops everything up to the end of the last occurrence of the
                                    // last field. In the example above that is the final 7, which
                                    // leaves data empty and ends the loop.
                                    data = data.Substring(data.LastIndexOf(command_string.Last()) + command_string.Last().Length);

                                    var responseData = new byte[1];
                                    // The reply is one byte: 1 if StartAcquire succeeded and 0 if
                                    // it failed.
                                    responseData[0] = Convert.ToByte(result);

                                    stream.Write(responseData, 0, responseData.Length);
                                    stream.Flush();
                                }
                                else if (data.IndexOf(CommandAcquisitionStop) > -1)
                                {
                                    data = data.Remove(data.IndexOf(CommandAcquisitionStop), CommandAcquisitionStop.Length);
                                    AztecControl.StopAcquire(true);
                                }
                                else
                                {
                                    byte[] msg = Encoding.ASCII.GetBytes(ReturnUnknownCommand);
                                    stream.Write(msg, 0, msg.Length);
                                    System.Diagnostics.Debug.WriteLine("Sent UnknownCommand");
                                    // Unrecognised text gets one UnknownCommand reply, and the
                                    // rest of this buffer is discarded.
                                    break;
                                }
                            }
                         }

                     }
                    catch (Exception e)
                    {
                        System.Diagnostics.Debug.WriteLine(e.ToString());
                    }
                    finally
                    {
                        // After closing, the loop goes back to accept the next client. Until then,
                        // the stream field still refers to the closed connection.
                        clientSocket.Close();
                        System.Diagnostics.Debug.WriteLine("Connection closed...\n");
                    }
                }

                tcpServer.Stop();
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e.ToString());
            }
            finally
            {
                System.Diagnostics.Debug.WriteLine("Thread server ended...\n");
            }
        }
    }
}
