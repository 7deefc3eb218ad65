namespace WaCrm.Api.Services;

using Microsoft.AspNetCore.SignalR;

/// <summary>Live connection for the desk. Each connection joins the group of
/// the tenant named in its "tid" claim.</summary>
public class CrmHub : Hub
{
    public static string Group(long tenantId) => $"t:{tenantId}";

    public override async Task OnConnectedAsync()
    {
        var claim = Context.User?.FindFirst("tid")?.Value;
        // A missing or non-numeric claim puts the connection in tenant 1's group.
        var tenantId = claim != null && long.TryParse(claim, out var id) ? id : 1L;
        await Groups.AddToGroupAsync(Context.ConnectionId, Group(tenantId));
        await base.OnConnectedAsync();
    }
}
