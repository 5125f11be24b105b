/*
 * SignalR hub that checks the "token" query-string value with JwtMiddleware.ValidateToken when a
 * client connects. Valid clients receive their connection id through a GetConnectionId event, and
 * other clients get a ServerMessage notice and are disconnected.
 */
using Microsoft.AspNetCore.SignalR;
using O365Service.Helpers;
using TCX.Configuration;

namespace O365Service.Hubs;

public class MessageHub : Hub
{


    public override async Task OnConnectedAsync()
    {
        if (JwtMiddleware.ValidateToken(Context.GetHttpContext().Request.Query["token"]))
        {
            await Clients.Caller.SendAsync("GetConnectionId", Context.ConnectionId);
        }
        else
        {

            await Clients.Caller.SendAsync("ServerMessage", "Your Token Is Invalid!");
            Context.Abort();
        }

    }
}
