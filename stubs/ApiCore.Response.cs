// Stand-in for the package Jalvavik.Api.Core (maker's framework, not available here):
// response codes, response types, ApiResponseFactory and their conversion to MVC results.

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

using Jalvavik.Api.Core.Enums;

namespace Jalvavik.Api.Core.Enums
{
    /// <summary>
    /// Result code of an API call. None, NoError and Success are one value: the call succeeded.
    /// </summary>
    public enum ResponseErrorCode
    {
        Success = 0,
        None = Success,
        NoError = Success,

        GeneralError,
        InternalError,

        NotFound,
        ResourceMissing,

        ValidationError,
        ValidationFailure,
        InvalidModelState,
        BadRequest,
        SetterError,

        Unauthorized,
        InvalidCredentials,
        InvalidAccessToken,

        AccessDenied,
        ValidationForbidden,
        ResourceDeactivated,
        ProjectInactive,

        Conflict,
        ConflictOccured,
        ValidationStateConflict,

        UnprocessableEntity,
    }

    public static class ResponseErrorCodeExtensions
    {
        public static bool IsSuccess(this ResponseErrorCode code) => code == ResponseErrorCode.Success;

        /// <summary>
        /// The HTTP status a response with this code is answered with.
        /// </summary>
        internal static int ToHttpStatusCode(this ResponseErrorCode code) => code switch
        {
            ResponseErrorCode.Success => StatusCodes.Status200OK,

            ResponseErrorCode.NotFound or
            ResponseErrorCode.ResourceMissing => StatusCodes.Status404NotFound,

            ResponseErrorCode.Unauthorized or
            ResponseErrorCode.InvalidCredentials or
            ResponseErrorCode.InvalidAccessToken => StatusCodes.Status401Unauthorized,

            ResponseErrorCode.AccessDenied or
            ResponseErrorCode.ValidationForbidden or
            ResponseErrorCode.ResourceDeactivated or
            ResponseErrorCode.ProjectInactive => StatusCodes.Status403Forbidden,

            ResponseErrorCode.Conflict or
            ResponseErrorCode.ConflictOccured or
            ResponseErrorCode.ValidationStateConflict => StatusCodes.Status409Conflict,

            ResponseErrorCode.ValidationError or
            ResponseErrorCode.ValidationFailure or
            ResponseErrorCode.InvalidModelState or
            ResponseErrorCode.BadRequest or
            ResponseErrorCode.SetterError => StatusCodes.Status400BadRequest,

            ResponseErrorCode.UnprocessableEntity => StatusCodes.Status422UnprocessableEntity,

            _ => StatusCodes.Status500InternalServerError,
        };
    }
}

namespace Jalvavik.Api.Core.Response
{
    /// <summary>
    /// A response without payload: its code and an optional message.
    /// </summary>
    public interface IApiResponseMessage
    {
        ResponseErrorCode ErrorCode { get; }

        string? Message { get; }

        bool IsApiSuccess { get; }
    }

    /// <summary>
    /// A response with a payload.
    /// </summary>
    public interface IApiResponse<out T> : IApiResponseMessage
    {
        T? Response { get; }
    }

    /// <summary>
    /// A response whose payload is a list.
    /// </summary>
    public interface IApiListResponse<out T> : IApiResponse<IEnumerable<T>>
    {
    }

    /// <summary>
    /// A list response holding one page: Total matches, starting at Begin, at most Count items.
    /// </summary>
    public interface IApiPagedListResponse<out T> : IApiListResponse<T>
    {
        int Total { get; }

        int Begin { get; }

        int Count { get; }
    }

    internal class ApiResponseMessage : IApiResponseMessage
    {
        public ResponseErrorCode ErrorCode { get; init; }

        public string? Message { get; init; }

        public bool IsApiSuccess => ErrorCode.IsSuccess();
    }

    internal class ApiResponse<T> : ApiResponseMessage, IApiResponse<T>
    {
        public T? Response { get; init; }
    }

    internal class ApiListResponse<T> : ApiResponse<IEnumerable<T>>, IApiListResponse<T>
    {
    }

    internal class ApiPagedListResponse<T> : ApiListResponse<T>, IApiPagedListResponse<T>
    {
        public int Total { get; init; }

        public int Begin { get; init; }

        public int Count { get; init; }
    }

    public static class ApiResponseExtensions
    {
        /// <summary>
        /// The response as JSON body, with the HTTP status of its code.
        /// </summary>
        public static IActionResult AsActionResult(this IApiResponseMessage response) =>
            new ObjectResult(response) { StatusCode = response.ErrorCode.ToHttpStatusCode() };

        /// <summary>
        /// Code and message in one line, for logs and exception texts.
        /// </summary>
        public static string AsString(this IApiResponseMessage response) =>
            $"{response.ErrorCode} ({(int)response.ErrorCode}): {response.Message}";

        /// <summary>
        /// The same code and message with another payload type and no payload.
        /// </summary>
        public static IApiResponse<T> AsResponse<T>(this IApiResponseMessage response) =>
            new ApiResponse<T> { ErrorCode = response.ErrorCode, Message = response.Message };
    }

    /// <summary>
    /// Results that filters set to stop a request.
    /// </summary>
    public static class ApiControllerResponses
    {
        public static IActionResult ForbiddenResponse(string message) =>
            new ApiResponseMessage { ErrorCode = ResponseErrorCode.AccessDenied, Message = message }.AsActionResult();

        public static IActionResult FatalResponse(string message) =>
            new ApiResponseMessage { ErrorCode = ResponseErrorCode.InternalError, Message = message }.AsActionResult();
    }
}

namespace Jalvavik.Api.Core.Response.Factory
{
    public static class ApiResponseFactory
    {
        public static IApiResponseMessage Create(ResponseErrorCode errorCode, string? message = null) =>
            new ApiResponseMessage { ErrorCode = errorCode, Message = message };

        public static IApiResponse<T> Create<T>(ResponseErrorCode errorCode, T response) =>
            new ApiResponse<T> { ErrorCode = errorCode, Response = response };

        public static IApiResponse<T> Create<T>(ResponseErrorCode errorCode, string? message = null) =>
            new ApiResponse<T> { ErrorCode = errorCode, Message = message };

        public static IApiListResponse<T> CreateListResponse<T>(ResponseErrorCode errorCode, IEnumerable<T> response) =>
            new ApiListResponse<T> { ErrorCode = errorCode, Response = response.ToList() };

        public static IApiListResponse<T> CreateListResponse<T>(ResponseErrorCode errorCode, string? message = null) =>
            new ApiListResponse<T> { ErrorCode = errorCode, Message = message, Response = [] };

        /// <summary>
        /// Without total, the total is the number of items given.
        /// </summary>
        public static IApiPagedListResponse<T> CreatePagedListResponse<T>(ResponseErrorCode errorCode, IEnumerable<T> response, int? total = null, int begin = 0, int? count = null)
        {
            List<T> items = response.ToList();
            return new ApiPagedListResponse<T>
            {
                ErrorCode = errorCode,
                Response = items,
                Total = total ?? items.Count,
                Begin = begin,
                Count = count ?? items.Count,
            };
        }

        public static IApiPagedListResponse<T> CreatePagedListResponse<T>(ResponseErrorCode errorCode, string? message = null) =>
            new ApiPagedListResponse<T> { ErrorCode = errorCode, Message = message, Response = [] };
    }
}
