/*
 * Serves one-line JSON requests over TCP: StartReceiving binds a listener on the configured port
 * and starts a background accept loop; each connection is handled on the thread pool by passing
 * its Request to the CommandsReceiver and writing the result back as one JSON line;
 * ShutdownListener stops it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using POPsService.Models;
using ZENMETOR.Util;

namespace POPsServiceClient
{
    public class SocketManager
    {
        readonly TimeSpan timeout;
        readonly CommandsReceiver commandsReceiver;
        TcpListener listener;

        public bool IsListening { get; private set; }

        public SocketManager(TimeSpan timeout, CommandsReceiver commandsReceiver)
        {
            this.timeout = timeout;
            this.commandsReceiver = commandsReceiver;
        }

        public void StartReceiving()
        {
            try
            {
                // Start throws when the port is in use, and int.Parse throws on a non-numeric
                // setting; both land in the catch, which logs the message and leaves IsListening
                // false.
                listener = new TcpListener(IPAddress.Any, int.Parse(clsUtil.readini("SOCKET", "PORT")));
                listener.Start();
                IsListening = true;
                // The accept loop is not awaited, so StartReceiving returns as soon as the
                // listener is bound.
                _ = Accept(listener);
            }
            catch (Exception ex)
            {
                POPsService.POPsService.WriteLog(ex.Message);
            }
        }

        // One Request a connection, as a line of JSON; ends when the listener stops.
        async Task Accept(TcpListener listener)
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        stream.ReadTimeout = stream.WriteTimeout = (int)timeout.TotalMilliseconds;
                        var request = JsonConvert.DeserializeObject<Request>(new StreamReader(stream).ReadLine());
                        request.SourceAddress = client.Client.RemoteEndPoint.ToString();
                        new StreamWriter(stream) { AutoFlush = true }.WriteLine(JsonConvert.SerializeObject(commandsReceiver.Receive(request)));
                    }
                });
            }
        }

        public void ShutdownListener()
        {
            IsListening = false;
            listener?.Stop();
        }
    }
}
