/*
 * Exchanges a token request DTO for the auth endpoint's token response.
 */
using CALTANOR.RelayProxy.Shared.DTO.Authentication;

namespace CALTANOR.RelayProxy.Connector.Interfaces;

public interface IAuthClient
{
    Task<TokenResponseDto> GetTokenFromAuthEndpoint(TokenRequestDto tokenRequest, CancellationToken ctx);
}
