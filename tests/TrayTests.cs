/*
 * Tests the tray program itself. Connect retries a loopback connection to port 5500 until a server
 * listens. MenuItem builds a fresh context menu and picks one item by its text. The tests check
 * that launching the built executable under mono brings up a listening server, that Test Acquire
 * starts an EBSD acquisition on the current site, and that Exit stops the server held in
 * Program.threadServer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using OINA.Plugin.AcquisitionClient;
using SystemTrayApp;
using Xunit;

// The command server's port is fixed: the tests that use it run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TrayTests
{
    // Connects to the command server on loopback, waiting for it to listen.
    internal static TcpClient Connect()
    {
        // Up to 100 failed attempts are retried 100 ms apart, about ten seconds; once `i` reaches
        // 100 the filter no longer matches and the SocketException escapes.
        for (int i = 0; ; i++)
        {
            try
            {
                return new TcpClient("127.0.0.1", 5500);
            }
            catch (SocketException) when (i < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    static ToolStripItem MenuItem(string text)
    {
        // Single throws if no item, or more than one, has this text.
        return new ContextMenus().Create().Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    [Fact]
    public void Start_ServesCommandsUntilEnded()
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AztecRemoteServer.exe");
        // With UseShellExecute off, mono is started directly and given the executable's path as
        // its argument.
        var program = Process.Start(new ProcessStartInfo("mono", exe) { UseShellExecute = false });
        try
        {
            using (var client = Connect())
                Assert.True(client.Connected);
        }
        finally
        {
            Process.GetProcessById(program.Id).Kill();
            program.WaitForExit();
        }
    }

    [Fact]
    public void TestAcquire_StartsEbsdOnCurrentSite()
    {
        // The site is read before the click so the expected text names the site the acquisition
        // should use.
        string site = Session.Connect("").GetAcquisitionClient().CurrentSite;
        var output = new StringWriter();
        TextWriter console = Console.Out;
        // Console output is captured so that the line printed when the acquisition starts can be
        // checked, and it is restored in the finally block.
        Console.SetOut(output);
        try
        {
            MenuItem("Test Acquire").PerformClick();
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("on site \"" + site + "\": EBSD" + Environment.NewLine, output.ToString());
    }

    [Fact]
    public void Exit_StopsCommandServer()
    {
        // The server goes into Program.threadServer, the instance that clicking Exit is expected
        // to stop.
        Program.threadServer = new ThreadServer();
        var thread = new Thread(Program.threadServer.StartServer);
        thread.Start();
        // Connecting first ensures that the server is listening before Exit is clicked.
        Connect().Close();

        MenuItem("Exit").PerformClick();

        Assert.True(thread.Join(5000));
        // Once stopped, the server's port must refuse new connections.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 5500));
    }
}
