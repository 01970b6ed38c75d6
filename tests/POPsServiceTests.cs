/*
 * Exercises POPsService end to end through its private members by reflection. The socket path is
 * tested while a loopback address is removed and added, and the SignalR path against a separately
 * started hub process. Both run one shared database command sequence.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using POPsServiceClient;
using Xunit;
using ZENMETOR.Util;

// The activation stand-in refuses: the tests start the work behind it by private methods.
public class POPsServiceTests
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    readonly POPsService.POPsService service = new POPsService.POPsService();

    /// <summary>
    /// A renamed private member makes GetField or GetMethod return null, so these helpers then fail
    /// with a NullReferenceException.
    /// </summary>
    object Get(string field) => service.GetType().GetField(field, Private).GetValue(service);
    void Call(string method) => service.GetType().GetMethod(method, Private).Invoke(service, null);
    SocketManager Socket => (SocketManager)Get("socketManager");

    static void WaitFor(Func<bool> done) => Assert.True(SpinWait.SpinUntil(done, 30000));
    // An address change of this machine.
    static void Ip(string verb) => Process.Start("ip", "address " + verb + " 127.0.0.2/32 dev lo").WaitForExit();
    /// <summary>
    /// Lines read while searching are consumed, so a later Read only sees output written after the
    /// previous match.
    /// </summary>
    static void Read(Process hub, string text) => Assert.True(Task.Run(() => { while (!hub.StandardOutput.ReadLine().Contains(text)) { } }).Wait(30000));
    static Process StartHub(string url) => Process.Start(new ProcessStartInfo("dotnet",
        "../../../../stubs/SignalRHub/bin/Debug/net10.0/SignalRHub.dll --urls " + url) { RedirectStandardOutput = true, UseShellExecute = false });

    /// <summary>
    /// Each call opens a fresh connection because the server answers exactly one request line per
    /// connection.
    /// </summary>
    static string Send(string json)
    {
        var stream = new TcpClient("localhost", int.Parse(clsUtil.readini("SOCKET", "PORT"))).GetStream();
        new StreamWriter(stream) { AutoFlush = true }.WriteLine(json);
        return new StreamReader(stream).ReadLine();
    }

    /// <summary>
    /// Deleting the database file first gives the new table its first row with n = 1, which the
    /// insert and select assertions expect.
    /// </summary>
    static void RunsDBCommands(Func<string, string> send)
    {
        File.Delete(clsUtil.readini("DB", "FILE"));
        Func<string, string, string> command = (name, sql) => send($"{{\"CommandName\":\"{name}\",\"CommandData\":[\"{sql}\"]}}");
        Assert.Contains(":1}", command("DBExec", "CREATE TABLE t(n INTEGER PRIMARY KEY); INSERT INTO t DEFAULT VALUES"));
        Assert.Equal("{\"CommandProcessError\":false,\"CommandResult\":[{\"n\":1}]}", command("DBSelect", "SELECT n FROM t"));
        Assert.Contains(":true", command("DBDrop", "t"));
        Assert.Contains(":true", send("{\"CommandName\":\"DBSelect\"}"));
    }

    [Fact]
    public void OnDebugReadsSettingsAndStaysIdle()
    {
        service.OnDebug();
        WaitFor(() => clsConfig.Lang == clsUtil.readini("LOCALE", "LANG").ToUpper());
        Assert.Throws<SocketException>(() => Send("{}"));
    }

    [Fact]
    public void SocketRunsCommandsAndListensAgainOnAddressChange()
    {
        Ip("del");
        Call("InitSocket");
        Call("StartNetworkChangeListener");
        WaitFor(() => Socket.IsListening);
        RunsDBCommands(Send);
        Assert.Contains("DBDrop", File.ReadAllText("error.log"));
        // Waits for the service's socketTaskRun flag to drop before shutting the listener down, so
        // the next step starts from a stopped socket.
        WaitFor(() => !(bool)Get("socketTaskRun"));
        Socket.ShutdownListener();
        Assert.Throws<SocketException>(() => Send("{}"));
        Ip("add");
        WaitFor(() => Socket.IsListening);
        Ip("del");
        WaitFor(() => !(bool)Get("socketTaskRun"));
        Socket.ShutdownListener();
    }

    [Fact]
    public void HubCommandsRunAndReconnect()
    {
        var url = "http://" + POPsAPI.Common.REST_Helper.GetSignalREndPoint();
        var hub = StartHub(url);
        try
        {
            Read(hub, "Now listening");
            Call("InitSignalR");
            Read(hub, "connected");
            // Killing and restarting the hub at the same URL checks that the client connects again
            // on its own.
            hub.Kill();
            hub = StartHub(url);
            Read(hub, "connected");
            // UploadString posts the JSON as the request body to the hub URL, so the same
            // assertions cover the HTTP route.
            RunsDBCommands(json => new WebClient().UploadString(url, json));
        }
        finally
        {
            ((SignalRManager)Get("signalManager")).Close();
            hub.Kill();
        }
    }
}
