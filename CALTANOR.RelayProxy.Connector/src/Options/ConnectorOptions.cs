/*
 * Binds the connector settings section: tenant, server address, optional agent ID, request limit,
 * retry delay bounds and forwarding targets, each bounded by validation attributes. BaseServerUri
 * joins the server URL and tenant ID into the base address that relative paths are resolved
 * against.
 */
using CALTANOR.RelayProxy.Shared;
using CALTANOR.RelayProxy.Shared.Attributes;
using Microsoft.Extensions.Options;
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Connector.Options;

public class ConnectorOptions
{
    public const string SECTION_NAME = "Connector";

    [Required]
    public required string CaltanorTenantId { get; set; }

    [Required]
    public required string ServerUrl { get; set; }

    public Guid? AgentId { get; set; }

    /// <summary>
    /// Computed on first read and cached. Later changes to ServerUrl or CaltanorTenantId on this
    /// instance are not reflected.
    /// </summary>
    private Uri? _baseServerUri;
    public Uri BaseServerUri
    {
        get
        {
            if (this._baseServerUri != null)
            {
                return this._baseServerUri;
            }

            // The slash is added first because resolving a relative path against a URI replaces
            // its last segment, so a server URL ending in /api would otherwise lose api.
            var serverUrl = this.ServerUrl.EndsWith('/')
                ? new Uri(this.ServerUrl)
                : new Uri($"{this.ServerUrl}/");
            // The tenant also ends in a slash, so tenant t1 gives .../api/t1/ and later relative
            // paths land under it.
            this._baseServerUri = new Uri(serverUrl, $"{this.CaltanorTenantId}/");

            return this._baseServerUri;
        }
    }

    [Range(100, 2000)]
    public int MaxActiveRequestsPerConnection { get; set; } = 400;

    [TimeSpanRange("00:00:05", "00:01:00")]
    public TimeSpan RequestRetryDelayMin { get; set; } = TimeSpan.FromSeconds(5);

    [TimeSpanRange("00:00:30", "00:05:00")]
    public TimeSpan RequestRetryDelayMax { get; set; } = TimeSpan.FromSeconds(30);

    [Required]
    [MinLength(1)]
    [MaxLength(100)]
    [ValidateEnumeratedItems]
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2026:Members annotated with 'RequiresUnreferencedCodeAttribute' require dynamic access otherwise can break functionality when trimming application code", Justification = "<Pending>")]
    public List<Target> Targets { get; set; } = new();
}

public class Target
{
    /// <summary>
    /// Limited to letters, digits and hyphens, because the name is reused as a route path segment
    /// and as route and cluster IDs.
    /// </summary>
    [Required]
    [RegularExpression("^[a-zA-Z0-9-]+$")]
    public string Name { get; set; }

    [Required]
    [RegularExpression("^(http|https):\\/\\/[^\\s]+$")]
    public string Url { get; set; }

    public ConnectorTargetType Type { get; set; }
}
