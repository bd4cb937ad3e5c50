/*
 * GET keeps the restartSupervisor query flag for the view to render. POST sends a restart request
 * to the supervisor over gRPC, sends call failures and unsuccessful results to the Error page, and
 * otherwise returns to the connector list.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using SupervisorIpcService = CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Pages;

/// <summary>
/// Confirms and triggers the agent service restart through the supervisor.
/// </summary>
public class RestartConfirmation : PageModel
{
    private readonly SupervisorIpcService.SupervisorIpcServiceClient _supervisorClient;

    public RestartConfirmation(SupervisorIpcService.SupervisorIpcServiceClient supervisorClient)
    {
        _supervisorClient = supervisorClient;
    }

    /// <summary>
    /// This property is set only on GET and is not bound on post, so the post handler reads its own
    /// parameter, which the view must send back.
    /// </summary>
    public bool RestartSupervisor { get; set; }

    /// <summary>
    /// The flag defaults to false. EditAgentSettings passes true after a service account change.
    /// </summary>
    public Task<IActionResult> OnGetAsync(bool restartSupervisor = false)
    {
        RestartSupervisor = restartSupervisor;
        return Task.FromResult<IActionResult>(Page());
    }

    public async Task<IActionResult> OnPostAsync(bool restartSupervisor)
    {
        // The service gets 5 seconds to stop and is killed after that. RestartSupervisor also
        // restarts the supervisor, which a service account change requires.
        SupervisorOperationResult result;
        try
        {
            result = await _supervisorClient
                .RestartAgentServiceAsync(new ServiceRestartOptions { TimeoutSeconds = 5, KillOnTimeout = true, RestartSupervisor = restartSupervisor});
        }
        catch (Grpc.Core.RpcException ex)
        {
            // When DebugException is null, the message ends right after the colon.
            return RedirectToPage("./Error", new { title = "Restart Error", message = "Unable to communicate with supervisor: " + ex.Status.DebugException?.GetBaseException().Message });
        }
        // The supervisor answered but reported a failure, and its Error text is shown.
        if (!result.Success)
        {
            return RedirectToPage("./Error", new
            {
                title = "Restart Error",
                message = "Restart request returned an error: " + result.Error,
            });
        }

        return RedirectToPage("./Index");
    }
}
