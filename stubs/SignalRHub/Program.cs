// Stand-in for the cloud's SignalR hub: prints "connected <user>" when a service connects; POST /
// with a Request as JSON calls Command on the last one connected and answers its Response.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
var app = builder.Build();
app.MapHub<CommandHub>("/hub");
app.MapPost("/", async (HttpRequest request, IHubContext<CommandHub> hub) =>
{
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    return Results.Content(await hub.Clients.Client(CommandHub.Last).InvokeAsync<string>("Command", body, default), "application/json");
});
app.Run();

class CommandHub : Hub
{
    public static string Last;

    public override Task OnConnectedAsync()
    {
        Last = Context.ConnectionId;
        Console.WriteLine("connected " + Context.GetHttpContext().Request.Query["user"]);
        return base.OnConnectedAsync();
    }
}
