/*
 * Kinds of error a result can report.
 */
namespace CALTANOR.RelayProxy.Utils.Result;

public enum ResultErrorType
{
    BAD_REQUEST,
    SERVER_ERROR,
    NOT_FOUND,
    CONFLICT,
    GONE,
    UNAUTHORIZED
}
