/*
 * Models an operation outcome as either a success, optionally carrying a value, or a ResultError
 * with a title, description, exception and error kind. Factory methods create results, and the
 * fluent With* extensions fill in the error only when the result has failed. ToIResultResponse
 * turns a typed result into HTTP 200 with the value, or into a problem response whose status
 * follows the error kind. The With* methods change the error in place and return the same object,
 * which is what lets calls be chained.
 */
using System.Net;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
namespace CALTANOR.RelayProxy.Utils.Result;

/// <summary>
/// The constructor is internal, so errors are created through Result.Error. Type defaults to
/// BAD_REQUEST, which becomes HTTP 400 unless changed.
/// </summary>
public sealed class ResultError {
    internal ResultError(string title) {
        Title = title;
    }
    public string Title { get; init; }
    public string? Description { get; set; } = null;
    public Exception? Exception { get; set; } = null;
    public ResultErrorType Type { get; set; } = ResultErrorType.BAD_REQUEST;
}

public static class Result {
    /// <summary>
    /// Every untyped Success call returns this one shared instance. The With* methods return
    /// success results untouched, so it is never changed.
    /// </summary>
    private static readonly ResultType untypedSuccessResult = new();

    public static ResultType<T> Success<T>(T value) => new(value);

    public static ResultType Success() => untypedSuccessResult;

    public static ResultType<T> Error<T>(string title) => new(new ResultError(title));

    /// <summary>
    /// Builds a ResultType&lt;string&gt; error and returns it as its untyped base.
    /// </summary>
    public static ResultType Error(string title) => Error<string>(title);


    public static ResultType WithErrorType(this ResultType result, ResultErrorType errorType) {
        if (result.IsSuccess)
            return result;

        // Error is non-null here because IsSuccess is false. The change is seen by everyone
        // holding this same result object.
        result.Error.Type = errorType;
        return result;
    }

    public static ResultType<TResult> WithErrorType<TResult>(this ResultType<TResult> result, ResultErrorType errorType) {
        if (result.IsSuccess)
            return result;

        result.Error.Type = errorType;
        return result;
    }

    /// <summary>
    /// Wraps an existing error in a result of another value type, reusing the same ResultError
    /// object.
    /// </summary>
    public static ResultType<TResult> ToTypedErrorResult<TResult>(this ResultError error) {
        return new ResultType<TResult>(error);
    }


    public static ResultType WithErrorDescription(this ResultType result, string description) {
        if (result.IsSuccess)
            return result;

        result.Error.Description = description;
        return result;
    }

    public static ResultType<TResult> WithErrorDescription<TResult>(this ResultType<TResult> result, string description) {
        if (result.IsSuccess)
            return result;

        result.Error.Description = description;
        return result;
    }
    public static ResultType WithException(this ResultType result, Exception exception) {
        if (result.IsSuccess)
            return result;

        result.Error.Exception = exception;
        return result;
    }

    public static ResultType<TResult> WithException<TResult>(this ResultType<TResult> result, Exception exception) {
        if (result.IsSuccess)
            return result;

        result.Error.Exception = exception;
        return result;
    }

    public static Microsoft.AspNetCore.Http.IResult ToIResultResponse<TResult>(this ResultType<TResult> result) {

        if (result.IsSuccess) {
            return Microsoft.AspNetCore.Http.Results.Ok(result.Value);
        }

        // Any enum value without an arm here throws ArgumentOutOfRangeException instead of
        // producing a response.
        var status = result.Error.Type switch {
            ResultErrorType.BAD_REQUEST => HttpStatusCode.BadRequest,
            ResultErrorType.SERVER_ERROR => HttpStatusCode.InternalServerError,
            ResultErrorType.NOT_FOUND => HttpStatusCode.NotFound,
            ResultErrorType.CONFLICT => HttpStatusCode.Conflict,
            ResultErrorType.UNAUTHORIZED => HttpStatusCode.Unauthorized,
            ResultErrorType.GONE => HttpStatusCode.Gone,
            _ => throw new ArgumentOutOfRangeException(nameof(result)),
        };

        // The description becomes the problem detail text; the exception is not put into the
        // response.
        return Microsoft.AspNetCore.Http.Results.Problem(
            result.Error.Description,
            type: null,
            statusCode: (int)status,
            title: result.Error.Title,
            instance: null,
            extensions: (IEnumerable<KeyValuePair<string, object?>>?)null);
    }

    public static void LogErrorResult<T>(this ILogger<T> logger, ResultError resultError) {
        // The exception, which may be null, is passed to the logger so that it is logged together
        // with the message.
        if (resultError.Description != null) {
            logger.LogError(resultError.Exception, "{Title}: {Description}", resultError.Title, resultError.Description);
            return;
        }
        logger.LogError(resultError.Exception, "{Title}", resultError.Title);
    }
}


public class ResultType {
    internal ResultType() => IsSuccess = true;

    internal ResultType(ResultError resultError) {
        Error = resultError;
        IsSuccess = false;
    }
#pragma warning disable CA1721 // Use properties where appropriate
    public virtual ResultError? Error { get; init; }
#pragma warning restore CA1721 // Use properties where appropriate

    [MemberNotNullWhen(false, nameof(Error))]
    public bool IsSuccess { get; init; }

    [MemberNotNullWhen(true, nameof(Error))]
    public bool IsError => !IsSuccess;
}

public sealed class ResultType<T> : ResultType {
    internal ResultType(T value) {
        Value = value;
        base.IsSuccess = true;
    }

    internal ResultType(ResultError resultError) : base(resultError) {

    }
#pragma warning disable CA1721 // Use properties where appropriate
    public T? Value { get; init; }
#pragma warning restore CA1721 // Use properties where appropriate

    /// <summary>
    /// The base constructor's assignment to Error dispatches to this override, so the error is
    /// stored in this property's own backing field.
    /// </summary>
    public override ResultError? Error { get; init; }

    [MemberNotNullWhen(true, nameof(Value))]
    [MemberNotNullWhen(false, nameof(Error))]
    public new bool IsSuccess { get => base.IsSuccess; }

    [MemberNotNullWhen(false, nameof(Value))]
    [MemberNotNullWhen(true, nameof(Error))]
    public new bool IsError => base.IsError;
}
