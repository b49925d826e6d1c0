/*
 * Adds OpenAPI security requirements to each controller action that is not marked AllowAnonymous,
 * choosing them from the action's auth filter attributes. Token attributes add the x-api-token and
 * x-api-key header schemes, Basic attributes add HTTP basic, OAuth1 attributes add two query
 * schemes, and the multi-access attribute passes all three tests and so gets all five. Each
 * requirement is a separate list entry, which OpenAPI reads as alternatives: any one of them
 * satisfies the operation.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.OpenApi.Models;
using Jalvavik.Api.Auth.Identity.Abstract;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalvavik.Api.Auth.Identity.Filter
{
    public class AuthApiSwaggerHeaderParameterFilter : IOperationFilter
    {
        public virtual void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            // Only MVC controller actions are handled; other endpoints, such as minimal API
            // routes, are left without security entries.
            if (context.ApiDescription.ActionDescriptor is ControllerActionDescriptor)
            {
                // AllowAnonymous skips the whole block, in line with the runtime credential
                // filter, which also lets such actions through without credentials.
                if (!context.ApiDescription.CustomAttributes().Any(a => a is AllowAnonymousAttribute))
                {
                    // Existing requirements are kept; the list is only created when none was set.
                    operation.Security ??= new List<OpenApiSecurityRequirement>();
                    // The three checks are independent, not else-if, so one action can collect
                    // schemes from several branches.
                    if (context.ApiDescription.CustomAttributes().Any(a => a is ApiTokenAuthFilterAttribute || a is ApiMultiAccessAuthFilterAttribute))
                    {
                        // In the serialized requirement the scheme is written by its Reference Id,
                        // which must match a security scheme of that Id in the document's
                        // components.
                        operation.Security.Add(new OpenApiSecurityRequirement
                        {
                            {
                                new OpenApiSecurityScheme
                                {
                                    Description = "The API Token to access the API",
                                    Type = SecuritySchemeType.ApiKey,
                                    Name = "x-api-token", In = ParameterLocation.Header,
                                    Reference = new OpenApiReference
                                    { Type = ReferenceType.SecurityScheme, Id = "ApiToken" }
                                }, Array.Empty<string>()
                            }
                        });
                        // Token and multi-access actions also advertise the x-api-key header as a
                        // separate alternative.
                        operation.Security.Add(new OpenApiSecurityRequirement
                        {
                            {
                                new OpenApiSecurityScheme
                                {
                                    Description = "The API Key to access the API",
                                    Type = SecuritySchemeType.ApiKey,
                                    Name = "x-api-key",
                                    In = ParameterLocation.Header,
                                    Reference = new OpenApiReference { Type = ReferenceType.SecurityScheme, Id = "ApiKey" }
                                },
                                Array.Empty<string>()
                            }
                        });
                    }
                    // Basic shows as HTTP scheme "basic", so UIs send the standard Authorization:
                    // Basic header that ApiBasicCredsParser decodes.
                    if (context.ApiDescription.CustomAttributes().Any(a => a is ApiBasicAuthFilterAttribute || a is ApiMultiAccessAuthFilterAttribute))
                    {
                        operation.Security.Add(new OpenApiSecurityRequirement
                        {
                            {
                                new OpenApiSecurityScheme
                                {
                                    Type = SecuritySchemeType.Http,
                                    Scheme = "basic",
                                    Description = "Basic Authentication",
                                    Reference = new OpenApiReference
                                    { Type = ReferenceType.SecurityScheme, Id = "BasicAuth" }
                                }, Array.Empty<string>()
                            }
                        });
                    }
                    // The OAuth1 entries describe query parameters, matching the query-string path
                    // of ApiOAuth1CredsParser; the empty scope arrays mean no scopes are required.
                    if (context.ApiDescription.CustomAttributes().Any(a => a is ApiOAuth1AuthFilterAttribute || a is ApiMultiAccessAuthFilterAttribute))
                    {
                        operation.Security.Add(new OpenApiSecurityRequirement
                        {
                            {
                                new OpenApiSecurityScheme
                                {
                                    Description = "OAuth1 Consumer",
                                    Type = SecuritySchemeType.ApiKey,
                                    Name = "oauth_consumer_key", In = ParameterLocation.Query,
                                    Reference = new OpenApiReference
                                    { Type = ReferenceType.SecurityScheme, Id = "OAuthConsumerKey" }
                                }, Array.Empty<string>()
                            }
                        });
                        operation.Security.Add(new OpenApiSecurityRequirement
                        {
                            {
                                new OpenApiSecurityScheme
                                {
                                    Description = "OAuth1 Consumer",
                                    Type = SecuritySchemeType.ApiKey,
                                    Name = "oauth_consumer_secret",
                                    In = ParameterLocation.Query,
                                    Reference = new OpenApiReference
                                    { Type = ReferenceType.SecurityScheme, Id = "OAuthConsumerSecret" }
                                }, Array.Empty<string>()
                            }
                        });
                    }
                }
            }
        }
    }
}
