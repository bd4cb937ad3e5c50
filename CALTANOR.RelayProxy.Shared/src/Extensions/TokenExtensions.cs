/*
 * Turns a TokenRequestDto back into form-encoded content, using the same field names the DTO binds
 * from.
 */
using System.Net.Http;
using CALTANOR.RelayProxy.Shared.DTO.Authentication;

namespace CALTANOR.RelayProxy.Shared.Extensions;

public static class TokenExtensions
{
	public static FormUrlEncodedContent ToFormContent(this TokenRequestDto tokenRequest)
	{
		// All six fields are always included. Null scope and refresh token values pass through the
		// null-forgiving operators, and IncludeRefreshToken is sent as "True", "False", or an
		// empty string when null.
		return new FormUrlEncodedContent(new Dictionary<string, string>
			{
				{ "client_secret", tokenRequest.ClientSecret },
				{ "client_id", tokenRequest.ClientId },
				{ "grant_type", tokenRequest.GrantType },
				{ "scope", tokenRequest.Scope! },
				{ "refresh_token", tokenRequest.RefreshToken! },
				{ "include_refresh_token", tokenRequest.IncludeRefreshToken.ToString()! }
			});
	}
}
