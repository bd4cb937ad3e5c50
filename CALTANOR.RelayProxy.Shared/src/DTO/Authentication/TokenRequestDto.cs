/*
 * Binds a token request posted as form fields, using the FromForm names as the wire keys.
 * client_secret, client_id and grant_type are required, while scope, refresh_token and
 * include_refresh_token may be absent.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace CALTANOR.RelayProxy.Shared.DTO.Authentication;

public class TokenRequestDto
{
	[FromForm(Name = "client_secret"), Required]
	public string ClientSecret { get; init; } = default!;

	[FromForm(Name = "client_id"), Required]
	public string ClientId { get; init; } = default!;

	[FromForm(Name = "grant_type"), Required]
	public required string GrantType { get; init; }

	[FromForm(Name = "scope")]
	public string? Scope { get; init; }

	[FromForm(Name = "refresh_token")]
	public string? RefreshToken { get; init; }

	[FromForm(Name = "include_refresh_token")]
	public bool? IncludeRefreshToken { get; set; }
}
