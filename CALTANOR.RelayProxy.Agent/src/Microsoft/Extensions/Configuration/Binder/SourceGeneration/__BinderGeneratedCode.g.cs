namespace Microsoft.Extensions.Configuration.Binder.SourceGeneration
{
    using global::System;
    using global::System.CodeDom.Compiler;
    using global::System.Collections.Generic;
    using global::System.Globalization;
    using global::Microsoft.Extensions.Configuration;
    using global::Microsoft.Extensions.DependencyInjection;
    using global::Microsoft.Extensions.Options;

    [GeneratedCode("Microsoft.Extensions.Configuration.Binder.SourceGeneration", "10.0.14.7603")]
    internal static class ConfigurationBinder
    {
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "ZN9u0J5hjMlvj16KAAEgQ0QIAABFeHRlbnNpb25zLmNz")]
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "pwjNeB0NDuIOFI5I+jNJLLMCAABBZ2VudE9wdGlvbnNFeHRlbnNpb25zLmNz")]
        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "ypSi83PRort6RiWIW+Be3dcJAABFeHRlbnNpb25zLmNz")]
        public static T Get<T>(this IConfiguration configuration)
        {
            object result = GetCore(configuration, typeof(T), configureOptions: null);
            if (result == null)
            {
                result = default(T);
            }
            return (T)result;
        }

        [global::System.Runtime.CompilerServices.InterceptsLocation(1, "ZN9u0J5hjMlvj16KAAEgQ+UGAABFeHRlbnNpb25zLmNz")]
        public static OptionsBuilder<TOptions> BindConfiguration<TOptions>(this OptionsBuilder<TOptions> optionsBuilder, string configSectionPath, Action<BinderOptions> configureBinder = null) where TOptions : class
        {
            ArgumentNullException.ThrowIfNull(optionsBuilder, nameof(optionsBuilder));
            ArgumentNullException.ThrowIfNull(configSectionPath, nameof(configSectionPath));

            optionsBuilder.Configure<IConfiguration>((instance, config) =>
            {
                ArgumentNullException.ThrowIfNull(config, nameof(config));
                IConfiguration section = string.Equals(string.Empty, configSectionPath, StringComparison.OrdinalIgnoreCase) ? config : config.GetSection(configSectionPath);
                BindCoreMain(section, instance, typeof(TOptions), configureBinder);
            });

            optionsBuilder.Services.AddSingleton<IOptionsChangeTokenSource<TOptions>, ConfigurationChangeTokenSource<TOptions>>(sp =>
            {
                return new ConfigurationChangeTokenSource<TOptions>(optionsBuilder.Name, sp.GetRequiredService<IConfiguration>());
            });
            return optionsBuilder;
        }

        public static object GetCore(this IConfiguration configuration, Type type, Action<BinderOptions> configureOptions)
        {
            ArgumentNullException.ThrowIfNull(configuration, nameof(configuration));

            BinderOptions binderOptions = GetBinderOptions(configureOptions);

            if (!HasValueOrChildren(configuration))
            {
                return null;
            }

            if (type == typeof(string))
            {
                if (configuration is not IConfigurationSection)
                {
                    throw new InvalidOperationException();
                }
                if (TryGetConfigurationValue(configuration, key: null, out string value))
                {
                    return value;
                }
            }

            throw new NotSupportedException($"Unable to bind to type '{type}': generator did not detect the type as input.");
        }

        public static void BindCoreMain(IConfiguration configuration, object instance, Type type, Action<BinderOptions> configureOptions)
        {
            if (instance == null)
            {
                return;
            }

            if (!HasValueOrChildren(configuration))
            {
                return;
            }

            BinderOptions binderOptions = GetBinderOptions(configureOptions);

            if (type == typeof(global::CALTANOR.RelayProxy.Agent.Options.AgentOptions))
            {
                var temp = (global::CALTANOR.RelayProxy.Agent.Options.AgentOptions)instance;
                BindCore(configuration, ref temp, defaultValueIfNotFound: false, binderOptions);
                return;
            }

            throw new NotSupportedException($"Unable to bind to type '{type}': generator did not detect the type as input.");
        }

        public static void BindCore(IConfiguration configuration, ref global::CALTANOR.RelayProxy.Agent.Options.WebInterfaceShortcutOptions instance, bool defaultValueIfNotFound, BinderOptions binderOptions)
        {
            ValidateConfigurationKeys(typeof(global::CALTANOR.RelayProxy.Agent.Options.WebInterfaceShortcutOptions), s_configKeys_WebInterfaceShortcutOptions, configuration, binderOptions);

            if (TryGetConfigurationValue(configuration, key: "DisplayName", out string displayName))
            {
                instance.DisplayName = displayName;
            }
            else if (defaultValueIfNotFound)
            {
                var currentDisplayName = instance.DisplayName;
                if (currentDisplayName != null)
                {
                    instance.DisplayName = currentDisplayName;
                }
            }

            if (TryGetConfigurationValue(configuration, key: "IconPath", out string iconPath))
            {
                instance.IconPath = iconPath;
            }
            else if (defaultValueIfNotFound)
            {
                var currentIconPath = instance.IconPath;
                if (currentIconPath != null)
                {
                    instance.IconPath = currentIconPath;
                }
            }
        }

        public static void BindCore(IConfiguration configuration, ref global::CALTANOR.RelayProxy.Agent.Options.AgentOptions instance, bool defaultValueIfNotFound, BinderOptions binderOptions)
        {
            ValidateConfigurationKeys(typeof(global::CALTANOR.RelayProxy.Agent.Options.AgentOptions), s_configKeys_AgentOptions, configuration, binderOptions);

            if (TryGetConfigurationValue(configuration, key: "RelayBaseUrl", out string relayBaseUrl))
            {
                instance.RelayBaseUrl = relayBaseUrl;
            }
            else if (defaultValueIfNotFound)
            {
                var currentRelayBaseUrl = instance.RelayBaseUrl;
                if (currentRelayBaseUrl != null)
                {
                    instance.RelayBaseUrl = currentRelayBaseUrl;
                }
            }

            if (TryGetConfigurationValue(configuration, key: "ConnectorDataPath", out string connectorDataPath))
            {
                instance.ConnectorDataPath = connectorDataPath;
            }
            else if (defaultValueIfNotFound)
            {
                var currentConnectorDataPath = instance.ConnectorDataPath;
                if (currentConnectorDataPath != null)
                {
                    instance.ConnectorDataPath = currentConnectorDataPath;
                }
            }

            if (TryGetConfigurationValue(configuration, key: "ConnectorLogsPath", out string connectorLogsPath))
            {
                instance.ConnectorLogsPath = connectorLogsPath;
            }
            else if (defaultValueIfNotFound)
            {
                var currentConnectorLogsPath = instance.ConnectorLogsPath;
                if (currentConnectorLogsPath != null)
                {
                    instance.ConnectorLogsPath = currentConnectorLogsPath;
                }
            }

            if (TryGetConfigurationValue(configuration, key: "TelemetrySendInterval", out string telemetrySendInterval))
            {
                if (!string.IsNullOrEmpty(telemetrySendInterval))
                {
                    instance.TelemetrySendInterval = ParseSystemTimeSpan(telemetrySendInterval, configuration.GetSection("TelemetrySendInterval").Path);
                }
            }
            else if (defaultValueIfNotFound)
            {
                instance.TelemetrySendInterval = instance.TelemetrySendInterval;
            }

            if (TryGetConfigurationValue(configuration, key: "AgentUpdateCheckInterval", out string agentUpdateCheckInterval))
            {
                if (!string.IsNullOrEmpty(agentUpdateCheckInterval))
                {
                    instance.AgentUpdateCheckInterval = ParseSystemTimeSpan(agentUpdateCheckInterval, configuration.GetSection("AgentUpdateCheckInterval").Path);
                }
            }
            else if (defaultValueIfNotFound)
            {
                instance.AgentUpdateCheckInterval = instance.AgentUpdateCheckInterval;
            }

            if (TryGetConfigurationValue(configuration, key: "CaltanorServerTelemetryCacheDuration", out string cacheDuration))
            {
                if (!string.IsNullOrEmpty(cacheDuration))
                {
                    instance.CaltanorServerTelemetryCacheDuration = ParseSystemTimeSpan(cacheDuration, configuration.GetSection("CaltanorServerTelemetryCacheDuration").Path);
                }
            }
            else if (defaultValueIfNotFound)
            {
                instance.CaltanorServerTelemetryCacheDuration = instance.CaltanorServerTelemetryCacheDuration;
            }

            if (AsConfigWithChildren(configuration.GetSection("WebInterfaceShortcut")) is IConfigurationSection shortcutSection)
            {
                var shortcut = instance.WebInterfaceShortcut;
                if (shortcut == null)
                {
                    shortcut = new global::CALTANOR.RelayProxy.Agent.Options.WebInterfaceShortcutOptions();
                }
                BindCore(shortcutSection, ref shortcut, defaultValueIfNotFound: false, binderOptions);
                instance.WebInterfaceShortcut = shortcut;
            }
            else
            {
                instance.WebInterfaceShortcut = instance.WebInterfaceShortcut;
            }

            if (TryGetConfigurationValue(configuration, key: "Environment", out string environment))
            {
                instance.Environment = environment;
            }
            else if (defaultValueIfNotFound)
            {
                var currentEnvironment = instance.Environment;
                if (currentEnvironment != null)
                {
                    instance.Environment = currentEnvironment;
                }
            }
        }

        public static bool TryGetConfigurationValue(IConfiguration configuration, string key, out string value)
        {
            if (configuration is ConfigurationSection section)
            {
                return section.TryGetValue(key, out value);
            }

            value = key != null ? configuration[key] : configuration is IConfigurationSection sec ? sec.Value : null;
            return value != null;
        }

        public static void ValidateConfigurationKeys(Type type, Lazy<HashSet<string>> keys, IConfiguration configuration, BinderOptions binderOptions)
        {
            if (binderOptions?.ErrorOnUnknownConfiguration is true)
            {
                List<string> missingPropertyNames = null;
                foreach (IConfigurationSection section in configuration.GetChildren())
                {
                    if (!keys.Value.Contains(section.Key))
                    {
                        (missingPropertyNames ??= new List<string>()).Add($"'{section.Key}'");
                    }
                }

                if (missingPropertyNames != null)
                {
                    throw new InvalidOperationException($"'ErrorOnUnknownConfiguration' was set on the provided BinderOptions, but the following properties were not found on the instance of {type}: {string.Join(", ", missingPropertyNames)}");
                }
            }
        }

        public static bool HasValueOrChildren(IConfiguration configuration)
        {
            if ((configuration as IConfigurationSection)?.Value != null)
            {
                return true;
            }
            return AsConfigWithChildren(configuration) != null;
        }

        public static IConfiguration AsConfigWithChildren(IConfiguration configuration)
        {
            foreach (IConfigurationSection _ in configuration.GetChildren())
            {
                return configuration;
            }
            return null;
        }

        public static BinderOptions GetBinderOptions(Action<BinderOptions> configureOptions)
        {
            if (configureOptions == null)
            {
                return null;
            }

            var binderOptions = new BinderOptions();
            configureOptions(binderOptions);

            if (binderOptions.BindNonPublicProperties)
            {
                throw new NotSupportedException("The configuration binding source generator does not support 'BinderOptions.BindNonPublicProperties'.");
            }

            return binderOptions;
        }

        public static TimeSpan ParseSystemTimeSpan(string value, string path)
        {
            try
            {
                return TimeSpan.Parse(value, CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                throw new InvalidOperationException($"Failed to convert configuration value '{value ?? "null"}' at '{path}' to type '{typeof(TimeSpan)}'.", exception);
            }
        }

        private static readonly Lazy<HashSet<string>> s_configKeys_WebInterfaceShortcutOptions = new(() => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "DisplayName", "IconPath" });
        private static readonly Lazy<HashSet<string>> s_configKeys_AgentOptions = new(() => new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "RelayBaseUrl", "ConnectorDataPath", "ConnectorLogsPath", "TelemetrySendInterval", "AgentUpdateCheckInterval", "CaltanorServerTelemetryCacheDuration", "WebInterfaceShortcut", "Environment" });
    }
}

namespace System.Runtime.CompilerServices
{
    using global::System;
    using global::System.CodeDom.Compiler;

    [GeneratedCode("Microsoft.Extensions.Configuration.Binder.SourceGeneration", "10.0.14.7603")]
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    internal sealed class InterceptsLocationAttribute : Attribute
    {
        public InterceptsLocationAttribute(int version, string data)
        {
        }
    }
}
