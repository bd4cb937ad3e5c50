/*
 * Razor page model for editing agent settings and the Windows service account of the agent. GET
 * loads the persisted settings, masks stored passwords with a placeholder, and asks the supervisor
 * over gRPC about the agent service. If that service is missing or the supervisor cannot be
 * reached, service configuration is disabled and a message is shown. Save swaps the placeholder
 * back to the stored proxy password, validates, merges and persists only on change. Setting the
 * service user validates the credentials locally before sending them to the supervisor, then leads
 * to a supervisor restart confirmation.
 */
using CALTANOR.RelayProxy.Agent.Interfaces;
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Pages.Models;
using CALTANOR.RelayProxy.ConnectionExchange.Proto;
using SupervisorIpcService = CALTANOR.RelayProxy.ConnectionExchange.Proto.SupervisorIpcService;
using Google.Protobuf.WellKnownTypes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Extensions.Options;
using System.Threading;
using System.Threading.Tasks;

namespace CALTANOR.RelayProxy.Agent.Pages;

public class EditAgentSettings : PageModel
{
    /// <summary>
    /// Shown in place of real passwords. On save it means "keep the stored proxy password", but as
    /// a service user password it is rejected, because the page never holds the real one to
    /// forward.
    /// </summary>
    private const string DUMMY_PASSWORD_PLACEHOLDER = "********";
    private readonly SupervisorIpcService.SupervisorIpcServiceClient _supervisorClient;
    private readonly IDataRepository<AgentData> _agentDataRepository;
    private readonly ILogger<EditAgentSettings> _logger;
    private readonly ICredentialsValidator<ServiceUser> _serviceCredValidator;

    public EditAgentSettings(
        SupervisorIpcService.SupervisorIpcServiceClient supervisorClient,
        IDataRepository<AgentData> agentDataRepository,
        ILogger<EditAgentSettings> logger,
        ICredentialsValidator<ServiceUser> serviceCredValidator)
    {
        _supervisorClient = supervisorClient;
        _agentDataRepository = agentDataRepository;
        _logger = logger;
        _serviceCredValidator = serviceCredValidator;

        // These start enabled, so the page shows the service section unless the GET handler finds
        // a reason to switch it off.
        EnableServiceConfiguration = true;
        IsVisible = true;
    }

    [BindProperty]
    public AgentSettingsModel CurrentSettings { get; set; }

    public AgentServiceUserModel ServiceUser { get; set; }

    public bool EnableServiceConfiguration { get; set; }

    public string ServiceConfigurationDisabledMessage { get; set; }

    public bool IsVisible { get; set; }

    public async Task<IActionResult> OnGetAsync(CancellationToken cancellationToken = default)
    {
        var agentData = await _agentDataRepository.GetDataAsync(cancellationToken);

        IsVisible = true;

        CurrentSettings = agentData.AgentSettings.ToPageModel();

        // Only a non-blank password is masked; a blank one stays blank and is saved as blank.
        if (!string.IsNullOrWhiteSpace(CurrentSettings.OutboundProxy.Password))
        {
            CurrentSettings.OutboundProxy.Password = DUMMY_PASSWORD_PLACEHOLDER;
        }

        try
        {
            // The 3-second deadline raises an RpcException when exceeded, which the catch below
            // turns into a disabled service section instead of a failed page.
            var response = await _supervisorClient.GetAgentServiceInfoAsync(new Empty(), deadline: DateTime.UtcNow.AddSeconds(3), cancellationToken: cancellationToken);
            if (!response.Exists)
            {
                _logger.LogWarning("Agent Windows service not found, hiding service user settings");
                EnableServiceConfiguration = false;
                ServiceConfigurationDisabledMessage = "Windows Service was not found.";
                ServiceUser = new AgentServiceUserModel { UseCustomServiceUser = false };
                // Returns early, leaving ServiceUser without username or placeholder password.
                return Page();
            }

            ServiceUser = new AgentServiceUserModel
            {
                Username = response.User?.Username ?? "",
                Domain = response.User?.Domain
            };

            if (!string.IsNullOrWhiteSpace(ServiceUser.Username))
            {
                ServiceUser.UseCustomServiceUser = true;
                ServiceUser.Password = DUMMY_PASSWORD_PLACEHOLDER;
            }
        }
        catch (Grpc.Core.RpcException ex)
        {
            _logger.LogError(ex, "Error while communicating with supervisor service");
            ServiceUser = new AgentServiceUserModel { UseCustomServiceUser = false };
            EnableServiceConfiguration = false;
            ServiceConfigurationDisabledMessage = "Unable to communicate with supervisor. Check the logs and if the service is running.";
        }

        return Page();
    }

    public async Task<IActionResult> OnPostSetServiceUserAsync(AgentServiceUserModel serviceUserModel, CancellationToken cancellationToken)
    {
        // When UseCustomServiceUser is false, this message goes to the supervisor with its User
        // left unset.
        var agentServiceUser = new AgentServiceUser();
        if (serviceUserModel.UseCustomServiceUser)
        {
            List<string> errors = [];
            if (string.IsNullOrWhiteSpace(serviceUserModel.Username))
            {
                errors.Add("The username is required");
            }
            if(string.IsNullOrWhiteSpace(serviceUserModel.Password))
            {
                errors.Add("The password is required");
            }
            // A resubmitted placeholder is treated as a missing password. A whitespace-only
            // password triggers only the check above, so the same message appears once in that
            // case.
            if(string.Equals(serviceUserModel.Password, DUMMY_PASSWORD_PLACEHOLDER))
            {
                errors.Add("The password is required");
            }
            if(errors.Count > 0)
            {
                // Uses the Error page's "Errors" handler, which receives the collected list as
                // route values.
                return RedirectToPage("/Error", "Errors", new
                {
                    title = "Service user is not valid",
                    errors = errors
                });
            }

            agentServiceUser.User = new ServiceUser
            {
                Username = serviceUserModel.Username,
                Password = serviceUserModel.Password
            };

            if (!string.IsNullOrWhiteSpace(serviceUserModel.Domain))
            {
                agentServiceUser.User.Domain = serviceUserModel.Domain;
            }
            (var valid, var validationError) = _serviceCredValidator.ValidateCredentials(agentServiceUser.User);
            if(!valid)
            {
                return RedirectToPage("/Error", new
                {
                    title = "Service user is not valid",
                    message = validationError,
                });
            }

        }

        SupervisorOperationResult result;
        try
        {
            result = await _supervisorClient.SetCurrentServiceUserAsync(agentServiceUser, cancellationToken: cancellationToken);
        }
        catch (Grpc.Core.RpcException ex)
        {
            // The debug exception may be absent, in which case only the fixed prefix appears in
            // the message.
            return RedirectToPage("./Error", new { title = "Error updating service user", message = "Unable to communicate with supervisor: " + ex.Status.DebugException?.GetBaseException().Message });
        }
        if (!result.Success)
        {
            return RedirectToPage("./Error", new
            {
                title = "Error updating service user",
                message = result.Error
            });
        }

        // restartSupervisor = true tells the confirmation page that the supervisor, not only the
        // agent, needs a restart after a service user change.
        return RedirectToPage("RestartConfirmation", new { restartSupervisor = true});
    }

    public async Task<IActionResult> OnPostSaveAsync(AgentSettingsModel settingsModel, CancellationToken cancellationToken)
    {
        var agentData = await _agentDataRepository.GetDataAsync(cancellationToken);

        // An unchanged, masked password is replaced by the stored one. If no proxy is stored, it
        // becomes null.
        if (string.Equals(settingsModel.OutboundProxy.Password,DUMMY_PASSWORD_PLACEHOLDER))
        {
            settingsModel.OutboundProxy.Password = agentData.AgentSettings.OutboundProxy?.Password;
        }

        var agentSettings = settingsModel.FromPageModel();

        //validate settings
        var validator = new AgentSettingsValidator();
        // The validator is called directly, with a null name, outside the options pipeline.
        var result = validator.Validate(null, agentSettings);
        if(!result.Succeeded)
        {
            // Failures can be null, so a generic entry is substituted to give the Error page at
            // least one message.
            return RedirectToPage("/Error", "Errors", new
            {
                title = "Settings are not valid",
                errors = result.Failures ?? ["The settings are not valid"]
            });
        }

        (var restartRequired,var settingChanged) = agentData.AgentSettings.UpdateFrom(agentSettings);

        // UpdateFrom reports whether anything changed and whether a restart is needed; the
        // repository is written only when something changed.
        if(settingChanged)
        {
            await _agentDataRepository.SaveChangesAsync(cancellationToken);
        }

        // The restart check is independent of saving, and only UpdateFrom decides it.
        if(restartRequired)
        {
            return RedirectToPage("RestartConfirmation");
        }

        return RedirectToPage("/Index");
    }

}
