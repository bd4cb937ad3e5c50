/*
 * Validates AgentSettings as an options validator and collects every failure before returning, so
 * several messages can come back together. It requires the update window to span at least four
 * hours, including windows that wrap past midnight. In manual port mode it also requires a web
 * interface port from 1024 to 65535.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using Microsoft.Extensions.Options;
using System.Collections.Generic;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	public class AgentSettingsValidator : IValidateOptions<AgentSettings>
	{
		public ValidateOptionsResult Validate(string? name, AgentSettings options)
		{
			var failureMessages = new List<string>();
			var minimumUpdateWindow = TimeSpan.FromHours(4);
			if (options.AgentUpdate.UpdateWindowsStart > options.AgentUpdate.UpdateWindowStop)
			{
				// Update window is in the end of the day and continues at the beginning of the next day
				var firstPartOfWindow = TimeSpan.FromDays(1) - options.AgentUpdate.UpdateWindowsStart.ToTimeSpan();
				// Example: start 22:00 and stop 03:00 give 2 h + 3 h = 5 h, which passes; start
				// 23:00 and stop 02:00 give 3 h, which fails.
				var secondPartOfWindow = options.AgentUpdate.UpdateWindowStop - TimeOnly.Parse("00:00");
				var totalWindow = firstPartOfWindow + secondPartOfWindow;
				if (totalWindow < minimumUpdateWindow)
				{
					failureMessages.Add($"The update windows must be at least {minimumUpdateWindow.TotalHours} hours long");
				}
			}
			else
			{
				// Update window is one interval during one day
				var totalWindow = options.AgentUpdate.UpdateWindowStop - options.AgentUpdate.UpdateWindowsStart;
				// Example: 09:00 to 12:00 gives 3 h and fails. Equal start and stop land here with
				// a zero-length window and fail too.
				if (totalWindow < minimumUpdateWindow)
				{
					failureMessages.Add($"The update windows must be at least {minimumUpdateWindow.TotalHours} hours long");
				}
			}

			if (options.WebInterface.PortMode == WebInterfacePortMode.MANUAL)
			{
				// Only manual mode is range-checked; the dynamic port is not validated here.
				if (options.WebInterface.OverridePort < 1024 || options.WebInterface.OverridePort > 65535)
				{
					failureMessages.Add("The port for the web interface must be between 1024 and 65535");
				}
			}

			if (failureMessages.Count > 0)
				return ValidateOptionsResult.Fail(failureMessages);
			return ValidateOptionsResult.Success;
		}
	}
}
