/*
 * Shows whether an agent upgrade is on offer and, on post, asks the supervisor process over gRPC
 * to install it. The GET handler first checks authentication from the stored agent data. It then
 * asks the release service for the latest version and sets TargetVersion only when an update is
 * required and the target is AVAILABLE. The POST handler queries the release service again,
 * fetches the installer and hands it to the supervisor. It then redirects to the index on success,
 * or to the error page with a message on failure.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence;
using CALTANOR.RelayProxy.Agent.Components.Update;
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using static CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;

using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	public class AgentVersionUpgrade : PageModel
	{
		private readonly AgentReleaseService _releaseService;
		private readonly IDataRepository<Agent.Components.Persistence.Models.AgentData> _agentDataRepository;
		private readonly SupervisorIpcServiceClient _supervisorClient;
		private readonly TimeProvider _timeProvider;

		/// <summary>
		/// These fields are read by the view: CurrentVersion comes from the built-in constant, and
		/// TargetVersion stays null unless an upgrade can be offered.
		/// </summary>
		public Version CurrentVersion;
		public bool IsAuthenticated;
		public Version? TargetVersion;

		public AgentVersionUpgrade(
			AgentReleaseService releaseService,
			IDataRepository<Agent.Components.Persistence.Models.AgentData> agentDataRepository,
			SupervisorIpcServiceClient supervisorClient,
			TimeProvider timeProvider)
		{
			_releaseService = releaseService;
			_agentDataRepository = agentDataRepository;
			_supervisorClient = supervisorClient;
			_timeProvider = timeProvider;

			CurrentVersion = Constants.CurrentAgentVersion;
		}

		public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken)
		{
			var agentData = await _agentDataRepository.GetDataAsync(cancellationToken);
			IsAuthenticated = agentData.IsAgentAuthenticated(_timeProvider);
			// An unauthenticated agent gets the page with IsAuthenticated false and no release
			// lookup.
			if (!IsAuthenticated)
				return Page();

			var updateResponse = await _releaseService.GetLatestAgentVersionAsync(cancellationToken);
			if (!updateResponse.UpdateRequired)
			{
				return Page();
			}

			if (updateResponse.TargetVersion == null)
			{
				return RedirectToPage("/Error", "Errors", new { errors = "Invalid Update Version response from server" });
			}

			// Only an AVAILABLE target is offered; other statuses show the page with no upgrade.
			if (updateResponse.TargetVersion.Status != Shared.DTO.Agent.Update.AgentVersionStatusDto.AVAILABLE)
			{
				return Page();
			}

			TargetVersion = updateResponse.TargetVersion.Version;
			return Page();
		}

		public async Task<IActionResult> OnPostPerformUpgradeAsync(CancellationToken cancellationToken)
		{
			// The latest version is fetched again rather than carried over from the GET. With no
			// update required or no target version, the handler returns to the index without an
			// error.
			var updateResponse = await _releaseService.GetLatestAgentVersionAsync(cancellationToken);
			if (!updateResponse.UpdateRequired)
			{
				return RedirectToPage("./Index");
			}

			if (updateResponse.TargetVersion == null)
			{
				return RedirectToPage("./Index");
			}

			SupervisorOperationResult result;
			try
			{
				// The installer is awaited first and its result is passed to the supervisor call.
				// Only gRPC RpcException is caught. Its message uses the innermost exception of
				// the status's debug exception, which may be absent, leaving only the prefix.
				result = await _supervisorClient.InstallAgentVersionAsync(
					await _releaseService.GetAgentInstallerAsync(updateResponse.TargetVersion, cancellationToken),
					cancellationToken: cancellationToken);
			}
			catch (Grpc.Core.RpcException ex)
			{
				return RedirectToPage("./Error", new { title = "Update Error", message = "Unable to communicate with supervisor: " + ex.Status.DebugException?.GetBaseException().Message });
			}
			// A call that completes can still report failure through Success, and the supervisor's
			// error text is appended to the message.
			if (!result.Success)
			{
				return RedirectToPage("./Error", new { title = "Update Error", message = "Update request returned an error: " + result.Error });
			}
			return RedirectToPage("./Index");
		}
	}
}
