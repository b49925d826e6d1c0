// Stand-in for the package Jalvavik.Api.Core (maker's framework, not available here):
// the exceptions that actions and services throw; ApiExceptionFilter turns them into responses.

using Jalvavik.Api.Core.Enums;

namespace Jalvavik.Api.Core.Exceptions;

/// <summary>
/// Base of the API exceptions: the response code the request is answered with.
/// </summary>
public abstract class ApiException(ResponseErrorCode errorCode, string? message) : Exception(message)
{
    public ResponseErrorCode ErrorCode { get; } = errorCode;
}

/// <summary>
/// A setup or programming fault; answered with InternalError (500).
/// </summary>
public class ApiFatalException(string? message) : ApiException(ResponseErrorCode.InternalError, message);

/// <summary>
/// An operation that failed on inconsistent data; answered with GeneralError (500).
/// </summary>
public class ApiFailedException(string? message) : ApiException(ResponseErrorCode.GeneralError, message);

/// <summary>
/// Answered with AccessDenied (403).
/// </summary>
public class ApiForbiddenException(string? message) : ApiException(ResponseErrorCode.AccessDenied, message);

/// <summary>
/// Answered with Unauthorized (401).
/// </summary>
public class ApiUnauthorizedException(string? message) : ApiException(ResponseErrorCode.Unauthorized, message);

/// <summary>
/// Answered with BadRequest (400).
/// </summary>
public class ApiBadRequestException(string? message) : ApiException(ResponseErrorCode.BadRequest, message);

/// <summary>
/// Carries the code of a failed inner call; answered with that code.
/// </summary>
public class ApiInvalidOperationException(ResponseErrorCode errorCode, string? message) : ApiException(errorCode, message);
