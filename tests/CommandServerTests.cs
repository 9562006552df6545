/*
 * Exercises the command server over TCP on loopback. WithServer starts a ThreadServer on its own
 * thread and connects a client. Each test then sends an ASCII command and checks the reply through
 * Receive, which collects text until an expected piece appears or a time limit passes. The server
 * is stopped and its thread joined even when an assertion fails. The tests cover a full
 * acquisition report, an error finish when the command's last field is 0, a client that closes
 * midway, a stop command and an unknown command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SystemTrayApp;
using Xunit;

public class CommandServerTests
{
    // Runs a client of a ThreadServer started on its own thread, as Program starts it, then stops the server.
    static void WithServer(Action<NetworkStream> client)
    {
        var server = new ThreadServer();
        var thread = new Thread(server.StartServer);
        thread.Start();
        try
        {
            using (TcpClient socket = TrayTests.Connect())
            {
                // With this timeout, Read throws IOException after 100 ms without data, so
                // Receive's loop gets back to its clock check instead of blocking past its time
                // limit.
                socket.GetStream().ReadTimeout = 100;
                client(socket.GetStream());
            }
        }
        finally
        {
            server.StopServer();
            thread.Join();
        }
    }

    static void Send(NetworkStream stream, string command)
    {
        // The character count is used as the byte count, which matches because ASCII encodes one
        // byte per character.
        stream.Write(Encoding.ASCII.GetBytes(command), 0, command.Length);
    }

    // What the server sends until it has sent `until`, or until `millis` have passed.
    static string Receive(NetworkStream stream, string until, int millis = 5000)
    {
        var received = new StringBuilder();
        var bytes = new byte[2048];
        var clock = Stopwatch.StartNew();
        // A null `until` reads for the whole time window, so the call tells what arrives in that
        // window.
        while (clock.ElapsedMilliseconds < millis && (until == null || !received.ToString().Contains(until)))
        {
            try
            {
                // A timed-out Read is caught below and adds nothing; a closed connection makes
                // Read return 0, which appends nothing until the time runs out.
                received.Append(Encoding.ASCII.GetString(bytes, 0, stream.Read(bytes, 0, bytes.Length)));
            }
            catch (IOException)
            {
            }
        }
        return received.ToString();
    }

    [Fact]
    public void StartAcquire_ReportsAcquisitionToTheEnd()
    {
        WithServer(stream =>
        {
            Send(stream, "CM_StartAcquire,Site 1,Map A,1");
            Assert.Matches("^\u0001Re_AcqStarted(Re_AcqProgress\\d+)+Re_AcqFinished, completed$",
                Receive(stream, "Re_AcqFinished, completed") + Receive(stream, "UnknownCommand", 300));
        });
    }

    [Fact]
    public void StartAcquire_WithNothingToAcquire_FinishesInError()
    {
        WithServer(stream =>
        {
            Send(stream, "CM_StartAcquire,Site 1,Map A,0");
            // With a last field of 0 the only expected report is an error finish, with no start or
            // progress before it.
            Assert.Equal("\u0001Re_AcqFinished, error", Receive(stream, "Re_AcqFinished"));
        });
    }

    [Fact]
    public void StartAcquire_ClientGoneMidway_LeavesNothingUnhandled()
    {
        Exception unhandled = null;
        // This handler records an exception left unhandled on any thread, including the server's
        // threads.
        UnhandledExceptionEventHandler record = (sender, e) => unhandled = (Exception)e.ExceptionObject;
        AppDomain.CurrentDomain.UnhandledException += record;
        try
        {
            WithServer(stream =>
            {
                Send(stream, "CM_StartAcquire,Site 1,Map A,1");
                Receive(stream, "Re_AcqStarted");
                stream.Close();
                // The pause gives the server time to send its remaining reports to the closed
                // connection before it is stopped.
                Thread.Sleep(1500);
            });
        }
        finally
        {
            AppDomain.CurrentDomain.UnhandledException -= record;
        }
        Assert.Null(unhandled);
    }

    [Fact]
    public void StopAcquire_EndsTheAcquisition()
    {
        WithServer(stream =>
        {
            Send(stream, "CM_StartAcquire,Site 1,Map A,1");
            Assert.Equal("\u0001Re_AcqStarted", Receive(stream, "Re_AcqStarted"));
            Send(stream, "CM_StopAcquire");
            // What was on its way as the command was sent may still come; then nothing more.
            Assert.DoesNotContain("Re_AcqFinished", Receive(stream, null, 500));
            // After that, nothing at all may arrive for 1.5 s.
            Assert.Equal("", Receive(stream, null, 1500));
        });
    }

    [Fact]
    public void UnknownCommand_IsAnswered()
    {
        WithServer(stream =>
        {
            Send(stream, "hello");
            Assert.Equal("UnknownCommand", Receive(stream, "UnknownCommand"));
        });
    }
}
