/*
 * Converts agent settings between the stored form and the settings page model, and merges edited
 * settings into the live ones. Page input goes through FromPageModel into a new AgentSettings.
 * UpdateFrom then compares it section by section with the current settings, copies over the
 * sections that differ, and reports whether a restart or a settings-service refresh is needed.
 * ToPageModel goes the other way: it turns the port choice into one Port field and the presence of
 * a proxy into a checkbox.
 */
using CALTANOR.RelayProxy.Agent.Components.Persistence.Models;
using CALTANOR.RelayProxy.Agent.Pages.Models;
using CALTANOR.RelayProxy.Utils;

namespace CALTANOR.RelayProxy.Agent.Pages
{
	public static class AgentSettingsMapper
	{
		/// <summary>
		/// Mutates `current` in place. An AgentUpdate change only needs a refresh, while a web
		/// interface or outbound proxy change needs both a restart and a refresh. Identical
		/// settings return (false, false).
		/// </summary>
		public static (bool RequiresRestart, bool RequiresAgentSettingsServiceRefresh) UpdateFrom(this AgentSettings current, AgentSettings newSettings)
		{
			bool requiresRestart = false;
			bool requiresAgentSettingsServiceRefresh = false;
			if (!current.AgentUpdate.EqualsWithNullCheck(newSettings.AgentUpdate))
			{
				requiresAgentSettingsServiceRefresh = true;
				current.AgentUpdate = newSettings.AgentUpdate;
			}

			// In dynamic mode the stored dynamic port is copied into `newSettings` before the
			// comparison below. The port from the form therefore never makes the web interface
			// count as changed, and `newSettings` is mutated as a side effect.
			if (newSettings.WebInterface.PortMode == WebInterfacePortMode.DYNAMIC)
			{
				newSettings.WebInterface.CurrentDynamicPort = current.WebInterface.CurrentDynamicPort;
			}

			if (!current.WebInterface.EqualsWithNullCheck(newSettings.WebInterface))
			{
				requiresRestart = true;
				requiresAgentSettingsServiceRefresh = true;
				current.WebInterface = newSettings.WebInterface;
			}

			if (!current.OutboundProxy.EqualsWithNullCheck(newSettings.OutboundProxy))
			{
				requiresRestart = true;
				requiresAgentSettingsServiceRefresh = true;
				current.OutboundProxy = newSettings.OutboundProxy;
			}

			return (requiresRestart, requiresAgentSettingsServiceRefresh);
		}

		public static AgentSettingsModel ToPageModel(this AgentSettings current)
		{
			var model = new AgentSettingsModel
			{
				WebInterface = new AgentWebInterfaceModel
				{
					Port = GetCurrentPort(current.WebInterface),
					PortMode = current.WebInterface.PortMode
				},
				UpdateSettings = current.AgentUpdate,
				OutboundProxy = new OutboundProxyModel
				{
					UseOutboundProxy = current.OutboundProxy != null
				},
			};
			// Proxy fields are filled only when a proxy is stored; otherwise the model keeps its
			// defaults with UseOutboundProxy false.
			if (current.OutboundProxy != null)
			{
				model.OutboundProxy.Username = current.OutboundProxy.Username;
				model.OutboundProxy.Password = current.OutboundProxy.Password;
				model.OutboundProxy.ProxyUrl = current.OutboundProxy.ProxyUrl;
				model.OutboundProxy.UseDefaultCredentials = current.OutboundProxy.UseDefaultCredentials;
			}

			return model;
		}

		public static AgentSettings FromPageModel(this AgentSettingsModel settingsModel)
		{
			return new AgentSettings
			{
				WebInterface = settingsModel.WebInterface.FromPageModel(),
				AgentUpdate = settingsModel.UpdateSettings,
				OutboundProxy = settingsModel.OutboundProxy.FromPageModel(),
			};
		}

		/// <summary>
		/// Returns null, meaning no proxy, when the checkbox is off or no URL is given. With
		/// default credentials, the username and password are dropped. Otherwise they are kept only
		/// if at least one is non-blank, so two blank fields give a proxy without credentials.
		/// </summary>
		private static OutboundProxy? FromPageModel(this OutboundProxyModel model)
		{
			if (!model.UseOutboundProxy || model.ProxyUrl == null)
			{
				return null;
			}

			var result = new OutboundProxy
			{
				ProxyUrl = model.ProxyUrl,
				UseDefaultCredentials = model.UseDefaultCredentials
			};

			if (result.UseDefaultCredentials)
			{
				return result;
			}

			if (!string.IsNullOrWhiteSpace(model.Username) || !string.IsNullOrWhiteSpace(model.Password))
			{
				result.Username = model.Username;
				result.Password = model.Password;
			}

			return result;
		}

		/// <summary>
		/// The single Port field maps to OverridePort in manual mode and to CurrentDynamicPort in
		/// dynamic mode; any other mode throws.
		/// </summary>
		private static WebInterface FromPageModel(this AgentWebInterfaceModel model)
		{
			return model.PortMode switch
			{
				WebInterfacePortMode.MANUAL => new WebInterface { PortMode = WebInterfacePortMode.MANUAL, OverridePort = model.Port },
				WebInterfacePortMode.DYNAMIC => new WebInterface { PortMode = WebInterfacePortMode.DYNAMIC, CurrentDynamicPort = model.Port },
				_ => throw new ArgumentOutOfRangeException()
			};
		}

		/// <summary>
		/// This mirrors the page-model conversion: it reads whichever port field belongs to the
		/// current mode.
		/// </summary>
		private static int GetCurrentPort(WebInterface webInterface)
		{
			return webInterface.PortMode switch
			{
				WebInterfacePortMode.MANUAL => webInterface.OverridePort,
				WebInterfacePortMode.DYNAMIC => webInterface.CurrentDynamicPort,
				_ => throw new ArgumentOutOfRangeException()
			};
		}
	}
}
