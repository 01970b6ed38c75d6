/*
 * Connects to a SignalR hub at the given endpoint under a user name and answers each hub "Command"
 * call: the JSON request goes through CommandsReceiver, and its Response is sent back as JSON.
 * Connect must be called to open the link. While ReconnectAlways is set, a closed connection is
 * retried every ten seconds until a start succeeds. Close clears that flag before stopping, so the
 * stop is not followed by a reconnect.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json;
using POPsService.Models;

namespace POPsServiceClient
{
    public class SignalRManager
    {
        readonly HubConnection connection;

        public bool ReconnectAlways { get; set; }

        public SignalRManager(IPEndPoint endPoint, string username, int timeout, CommandsReceiver commandsReceiver)
        {
            connection = new HubConnectionBuilder().WithUrl($"http://{endPoint}/hub?user={username}").Build();
            connection.ServerTimeout = TimeSpan.FromSeconds(timeout);
            connection.On<string, string>("Command", json =>
                JsonConvert.SerializeObject(commandsReceiver.Receive(JsonConvert.DeserializeObject<Request>(json))));
            connection.Closed += async error =>
            {
                while (ReconnectAlways)
                {
                    await Task.Delay(10000);
                    try
                    {
                        // The flag is checked again after the delay because Close may have run
                        // during it.
                        if (ReconnectAlways) await connection.StartAsync();
                        return;
                    }
                    catch (Exception ex)
                    {
                        POPsService.POPsService.WriteLog(ex.Message);
                    }
                }
            };
        }

        public Task Connect() => connection.StartAsync();

        public void Close()
        {
            ReconnectAlways = false;
            connection.StopAsync().Wait();
        }
    }
}
