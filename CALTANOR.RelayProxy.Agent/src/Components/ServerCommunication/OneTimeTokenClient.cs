/*
 * Calls the relay's one-time-token endpoints with the anonymous named HttpClient, whose base
 * address is RelayBaseUrl. ExchangeOneTimeTokenAsync trades a token for a response carrying a
 * tenant token, while GetOneTimeTokenInfo only asks for information about it. Both throw
 * HttpRequestException on a non-success status and JsonException when the body deserialises to
 * null.
 */
using System.Text.Json;
using CALTANOR.RelayProxy.Shared.DTO.Authentication.OneTimeToken;

namespace CALTANOR.RelayProxy.Agent.Components.ServerCommunication;

public class OneTimeTokenClient
{
	private readonly IHttpClientFactory httpClientFactory;
	
	public OneTimeTokenClient(IHttpClientFactory httpClientFactory)
	{
		this.httpClientFactory = httpClientFactory;
	}
	
	public async Task<OttAuthResponseDto> ExchangeOneTimeTokenAsync(OttAuthRequestDto ottReq, bool includeAgentToken = false, CancellationToken cancellationToken = default)
	{
		var client = httpClientFactory.CreateClient(Constants.RELAY_UNAUTHORIZED_CLIENT_NAME);
		// The bool is formatted by interpolation, so the query reads includeAgentToken=True or
		// includeAgentToken=False.
		var response = await client.PostAsJsonAsync($"/api/v1/ott/exchange?includeAgentToken={includeAgentToken}", ottReq, cancellationToken);
		
		response.EnsureSuccessStatusCode();
		var tokenResponse = await response.Content.ReadFromJsonAsync<OttAuthResponseDto>(cancellationToken);
		if (tokenResponse == null)
			throw new JsonException("Unable to parse json response");
		// A tenant token without a refresh token is rejected.
		if (tokenResponse.TenantToken.RefreshToken == null)
			throw new InvalidOperationException("Expected a refresh token");
		return tokenResponse;
	}
	
	public async Task<OttValidationInfoResponseDto> GetOneTimeTokenInfo(OttAuthRequestDto ottReq, CancellationToken cancellationToken = default)
	{
		var client = httpClientFactory.CreateClient(Constants.RELAY_UNAUTHORIZED_CLIENT_NAME);
		var response = await client.PostAsJsonAsync("/api/v1/ott/info", ottReq, cancellationToken);
		
		response.EnsureSuccessStatusCode();
		var ottResponse = await response.Content.ReadFromJsonAsync<OttValidationInfoResponseDto>(cancellationToken);
		if (ottResponse == null)
			throw new JsonException("Unable to parse json response");
		return ottResponse;
	}
}
