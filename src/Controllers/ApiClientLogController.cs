/*
 * Records a message sent by a client through the monitoring service, tagged with the calling
 * account's id, and replies with a success response.
 */
using Microsoft.AspNetCore.Mvc;
using Jalvavik.Api.Auth.Identity.Abstract;
using Jalvavik.Api.Auth.Identity.Dto;
using Jalvavik.Api.Core.Abstract;
using Jalvavik.Api.Core.Response;
using Jalvavik.Api.Core.Response.Factory;
using Jalvavik.Monitoring.Abstract;

namespace Jalvavik.Api.Auth.Identity.Controllers;

/// <summary>
/// Client Log Api Controller
/// </summary>
[ProducesResponseType(typeof(IApiResponseMessage), 404)]
[ProducesResponseType(typeof(IApiResponseMessage), 401)]
[ProducesResponseType(typeof(IApiResponseMessage), 403)]
[ProducesResponseType(400)]
public class ApiClientLogController : BaseTokenProtectedController
{
    /// <summary>
    /// The monitoring service is typed by this controller and supplied by the constructor.
    /// </summary>
    private readonly IMonitoringService<ApiClientLogController> _monitoring;

    /// <summary>
    /// Client Log Api Controller Constructor
    /// </summary>
    /// <param name="monitoring"></param>
    public ApiClientLogController(IMonitoringService<ApiClientLogController> monitoring)
    {
        _monitoring = monitoring;
    }

    /// <summary>
    /// Log a client message
    /// </summary>
    [HttpPost]
    [ProducesResponseType(typeof(IApiResponseMessage), 200)]
    public IActionResult ApiLog([FromBody] ApiClientLogRequest request)
    {
        // The client's text is supplied as the value for the {ClientMessage} placeholder rather
        // than as the template, and AccountId is attached as an extra named property at the level
        // the client chose.
        _monitoring.Log(request.Level, new (string, object)[] { ("AccountId", MetaData.AccountId) }, "{ClientMessage}", request.Message);

        // The response is built with ResponseErrorCode.None after logging, without any check on
        // the logging outcome.
        return ApiResponseFactory.Create(Core.Enums.ResponseErrorCode.None).AsActionResult();
    }
}
