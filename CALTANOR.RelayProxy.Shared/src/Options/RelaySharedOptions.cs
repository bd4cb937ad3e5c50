/*
 * Binds the RelayShared section and requires a relay request base URL. The options source
 * generator fills in the empty partial validator.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;

namespace CALTANOR.RelayProxy.Shared.Options;

public class RelaySharedOptions
{
	public const string SECTION_NAME = "RelayShared";

	[Required]
	public required Uri RelayRequestEndpointBaseUrl { get; set; }
}

[OptionsValidator]
public partial class RelaySharedOptionsValidator : IValidateOptions<RelaySharedOptions>
{
}
