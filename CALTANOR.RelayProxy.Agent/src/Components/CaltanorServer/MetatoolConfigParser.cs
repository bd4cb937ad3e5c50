/*
 * Reads a metatool.ini-style text line by line, tracking the current [section] and applying
 * key=value pairs from the ObjektLoader, OwinServer and WebConsole sections to a
 * MetatoolPortConfig. Unknown sections and keys are ignored, and a repeated key overwrites the
 * earlier value. After reading, a missing web console host falls back to the object loader host.
 * ValidateConfig then rejects the result if any of the four ports is still zero.
 */
using CALTANOR.RelayProxy.Utils.Result;

namespace CALTANOR.RelayProxy.Agent.Components.CaltanorServer;

public static class MetatoolConfigParser
{
    public static async Task<ResultType<MetatoolPortConfig>> ParseAsync(
        StreamReader stream,
        CancellationToken cancellationToken = default)
    {
        var config = new MetatoolPortConfig();
        // Unlike the other endpoints, the web console host starts empty, so the fallback after the
        // loop can tell whether a Server key was given in the WebConsole section.
        config.WebConsoleEndpoint.Hostname = string.Empty;

        string currentSection = string.Empty;

        // A cancellation seen at this check ends reading, and the lines read so far are still
        // validated and returned.
        while (!cancellationToken.IsCancellationRequested)
        {
            string? line = await stream.ReadLineAsync(cancellationToken);
            if (line is null)
            {
                break;
            }

            line = line.Trim();

            // The comment check runs on the trimmed line, so indented comments are skipped too,
            // and it runs before the section check, so "#[x]" is not taken as a section.
            if (IsComment(line))
            {
                continue;
            }

            (bool isSection, string sectionName) = GetSection(line);
            if (isSection)
            {
                currentSection = sectionName;
                continue;
            }

            // Lines that are neither sections nor key=value pairs are ignored silently.
            if (!line.Contains('='))
            {
                continue;
            }

            // Splitting at the first '=' keeps any further '=' signs in the value; for example,
            // "a=b=c" gives key "a" and value "b=c".
            string[] kvp = line.Split('=', 2);

            string key = kvp[0].Trim();
            string value = kvp[1].Trim();

            ParseCurrentLine(currentSection, key, value, config);
        }

        if (string.IsNullOrEmpty(config.WebConsoleEndpoint.Hostname))
        {
            // This also applies when a WebConsole Server key was present but empty; the object
            // loader host itself defaults to localhost.
            config.WebConsoleEndpoint.Hostname = config.ObjectLoaderEndpoint.Hostname;
        }

        return ValidateConfig(config);
    }

    /// <summary>
    /// The switch matches section names case-sensitively, while keys are compared ignoring case; a
    /// value that fails int parsing leaves its field untouched.
    /// </summary>
    private static void ParseCurrentLine(string currentSection, string key, string value, MetatoolPortConfig config)
    {
        switch (currentSection)
        {
            case "ObjektLoader":
            {
                if (string.Equals(key, "Port", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int objectLoaderPort))
                {
                    config.ObjectLoaderEndpoint.Port = objectLoaderPort;
                }

                // The ObjektLoader host is shared with both Owin endpoints, which have no Server
                // key of their own.
                if (string.Equals(key, "Server", StringComparison.OrdinalIgnoreCase))
                {
                    string serverName = ParseServerName(value);
                    config.ObjectLoaderEndpoint.Hostname = serverName;
                    config.OwinPrivateEndpoint.Hostname = serverName;
                    config.OwinPublicEndpoint.Hostname = serverName;
                }

                // Only the value 1 turns HTTPS on; any other value leaves the current setting, and
                // the parser never sets it back to false.
                if (string.Equals(key, "HTTPSEnabled", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int objHttps) && objHttps == 1)
                {
                    config.ObjectLoaderEndpoint.UseHttps = true;
                    config.OwinPrivateEndpoint.UseHttps = true;
                    config.OwinPublicEndpoint.UseHttps = true;
                }

                break;
            }
            case "OwinServer":
            {
                if (string.Equals(key, "PortPrivate", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int portPrivate))
                {
                    config.OwinPrivateEndpoint.Port = portPrivate;
                }

                if (string.Equals(key, "PortPublic", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int portPublic))
                {
                    config.OwinPublicEndpoint.Port = portPublic;
                }

                break;
            }
            case "WebConsole":
            {
                if (string.Equals(key, "Port", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int webConsolePort))
                {
                    config.WebConsoleEndpoint.Port = webConsolePort;
                }

                if (string.Equals(key, "Server", StringComparison.OrdinalIgnoreCase))
                {
                    config.WebConsoleEndpoint.Hostname = ParseServerName(value);
                }

                if (string.Equals(key, "HTTPSEnabled", StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(value, out int consoleHttps) && consoleHttps == 1)
                {
                    config.WebConsoleEndpoint.UseHttps = true;
                }

                break;
            }
        }
    }

    /// <summary>
    /// "*" is mapped to localhost; any other value is used as it is after trimming.
    /// </summary>
    private static string ParseServerName(string value)
    {
        value = value.Trim();
        if (string.Equals(value, "*"))
        {
            value = "localhost";
        }

        return value;
    }

    private static ResultType<MetatoolPortConfig> ValidateConfig(MetatoolPortConfig config)
    {
        const string OBJ_LOADER_PORT_KEY = "ObjektLoader:Port";
        const string OWIN_PRIVATE_PORT_KEY = "OwinServer:PortPrivate";
        const string OWIN_PUBLIC_PORT_KEY = "OwinServer:PortPublic";
        const string WEB_CONSOLE_PORT_KEY = "WebConsole:Port";

        var missingKeys = new List<string>();

        // Zero is the unset default, so a port that was absent, non-numeric or written as 0 is
        // reported here.
        if (config.ObjectLoaderEndpoint.Port == 0)
        {
            missingKeys.Add(OBJ_LOADER_PORT_KEY);
        }

        if (config.OwinPrivateEndpoint.Port == 0)
        {
            missingKeys.Add(OWIN_PRIVATE_PORT_KEY);
        }

        if (config.OwinPublicEndpoint.Port == 0)
        {
            missingKeys.Add(OWIN_PUBLIC_PORT_KEY);
        }

        if (config.WebConsoleEndpoint.Port == 0)
        {
            missingKeys.Add(WEB_CONSOLE_PORT_KEY);
        }

        bool hasMissingKeys = missingKeys.Count > 0;

        if (hasMissingKeys)
        {
            // All missing keys are listed together; for example, "ObjektLoader:Port,
            // WebConsole:Port" when only the Owin ports were set.
            return Result.Error<MetatoolPortConfig>("Keys missing").WithErrorDescription(
                $"The following keys are missing in the metatool.ini file: {string.Join(", ", missingKeys)}");
        }

        return Result.Success(config);
    }

    private static bool IsComment(string line)
    {
        if (line.StartsWith(';')) return true;
        if (line.StartsWith('#')) return true;
        if (line.StartsWith("//")) return true;
        return false;
    }

    private static (bool Success, string Name) GetSection(string line)
    {
        bool found = line.StartsWith('[') && line.EndsWith(']');

        if (!found)
        {
            return (false, string.Empty);
        }

        // Only the brackets are stripped, so "[ObjektLoader]" gives "ObjektLoader", while "[
        // ObjektLoader ]" keeps its spaces and matches no section.
        string sectionName = line[1..^1];
        return (true, sectionName);
    }
}
