// Stand-in for the package Jalvavik.Api.Core (maker's framework, not available here):
// base controllers, the request context filter, controller registration, service collection helpers
// and validation attributes.

using System.ComponentModel.DataAnnotations;
using System.Reflection;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

using Jalvavik.Api.Core.Exceptions;
using Jalvavik.Api.Core.Extensions;
using Jalvavik.Api.Core.Filters;
using Jalvavik.Api.Core.Response;

namespace Jalvavik.Api.Core.Abstract
{
    /// <summary>
    /// Base of the response payloads.
    /// </summary>
    public abstract class BaseApiResponseDto
    {
    }

    /// <summary>
    /// An API controller that reads the request context set by the auth filters.
    /// </summary>
    [ApiController]
    public abstract class BaseContextController<T> : ControllerBase where T : class
    {
        /// <summary>
        /// The metadata of the authenticated caller; null on anonymous actions.
        /// </summary>
        protected T MetaData => (HttpContext.Items[ApiContextItems.ContextMetaData] as T)!;

        /// <summary>
        /// The credential the request was authenticated with; null on anonymous actions.
        /// </summary>
        protected string RequestToken => (HttpContext.Items[ApiContextItems.RequestToken] as string)!;
    }

    /// <summary>
    /// A context controller served under "api/v1/[controller]".
    /// </summary>
    [Route("api/v1/[controller]")]
    public abstract class BaseVersionedController<T> : BaseContextController<T> where T : class
    {
    }

    /// <summary>
    /// A context controller that answers in XML where an XML formatter is registered, else JSON.
    /// </summary>
    [Produces("application/xml", "application/json")]
    public abstract class ApiBaseXmlContextController<T> : BaseContextController<T> where T : class
    {
    }
}

namespace Jalvavik.Api.Core.Filters
{
    internal static class ApiContextItems
    {
        public const string ContextMetaData = "ContextMetaData";
        public const string RequestToken = "RequestToken";
    }

    /// <summary>
    /// Base of the authorization filters that establish the request context.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public abstract class ApiContextFilterAttribute : Attribute, IAsyncAuthorizationFilter
    {
        public virtual Task OnAuthorizationAsync(AuthorizationFilterContext context) => Task.CompletedTask;
    }

    public static class ApiContextHttpContextExtensions
    {
        /// <summary>
        /// Stores the caller's metadata in HttpContext.Items["ContextMetaData"].
        /// </summary>
        public static void SetContextMetaData(this HttpContext httpContext, object metaData) =>
            httpContext.Items[ApiContextItems.ContextMetaData] = metaData;

        /// <summary>
        /// Stores the credential the request was authenticated with.
        /// </summary>
        public static void SetRequestToken(this HttpContext httpContext, string requestToken) =>
            httpContext.Items[ApiContextItems.RequestToken] = requestToken;
    }

    /// <summary>
    /// Answers an ApiException thrown by an action with its code and message.
    /// </summary>
    internal sealed class ApiExceptionFilter : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is ApiException exception)
            {
                context.Result = new ApiResponseMessage { ErrorCode = exception.ErrorCode, Message = exception.Message }.AsActionResult();
                context.ExceptionHandled = true;
            }
        }
    }
}

namespace Jalvavik.Api.Core.Controllers
{
    /// <summary>
    /// Serves, from the assemblies of registered controllers, only the registered controllers;
    /// controllers of other assemblies are served as usual.
    /// </summary>
    public class ApiControllerExclusionFeatureProvider : ControllerFeatureProvider
    {
        private static readonly List<TypeInfo> _includedControllers = [];

        /// <summary>
        /// The controllers registered with RegisterController, in registration order.
        /// </summary>
        public static IReadOnlyList<TypeInfo> IncludedControllers
        {
            get { lock (_includedControllers) return _includedControllers.ToArray(); }
        }

        internal static void Include(TypeInfo controller)
        {
            lock (_includedControllers)
            {
                if (!_includedControllers.Contains(controller))
                    _includedControllers.Add(controller);
            }
        }

        protected override bool IsController(TypeInfo typeInfo)
        {
            if (!base.IsController(typeInfo))
                return false;

            lock (_includedControllers)
            {
                return _includedControllers.Contains(typeInfo)
                    || _includedControllers.All(c => c.Assembly != typeInfo.Assembly);
            }
        }
    }

    public static class ApiControllerServiceCollectionExtensions
    {
        /// <summary>
        /// Makes the controller discoverable: adds its assembly as application part, serves it, and
        /// answers ApiExceptions of all actions with their response code.
        /// </summary>
        public static IServiceCollection RegisterController<T>(this IServiceCollection services) where T : ControllerBase
        {
            ApiControllerExclusionFeatureProvider.Include(typeof(T).GetTypeInfo());

            bool firstRegistration = !services.IsRegistered<ApiExceptionFilter>();
            if (firstRegistration)
                services.AddSingleton<ApiExceptionFilter>();

            services.AddControllers(options =>
                {
                    if (firstRegistration)
                        options.Filters.AddService<ApiExceptionFilter>();
                })
                .ConfigureApplicationPartManager(partManager =>
                {
                    Assembly assembly = typeof(T).Assembly;
                    if (!partManager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                        partManager.ApplicationParts.Add(new AssemblyPart(assembly));

                    // The exclusion provider takes the place of the default controller provider.
                    foreach (var provider in partManager.FeatureProviders.OfType<ControllerFeatureProvider>().ToArray())
                    {
                        if (provider is not ApiControllerExclusionFeatureProvider)
                            partManager.FeatureProviders.Remove(provider);
                    }
                    if (!partManager.FeatureProviders.OfType<ApiControllerExclusionFeatureProvider>().Any())
                        partManager.FeatureProviders.Add(new ApiControllerExclusionFeatureProvider());
                });

            return services;
        }
    }
}

namespace Jalvavik.Api.Core.Extensions
{
    public static class ApiServiceCollectionExtensions
    {
        /// <summary>
        /// Whether a service of type T is registered.
        /// </summary>
        public static bool IsRegistered<T>(this IServiceCollection services) =>
            services.Any(d => d.ServiceType == typeof(T));
    }
}

namespace Jalvavik.Api.Core.Dependency
{
    /// <summary>
    /// Marks a hosted service registered with AddDetectableHostedService.
    /// </summary>
    internal sealed class DetectableHostedService<T>
    {
    }

    public static class ApiHostedServiceExtensions
    {
        /// <summary>
        /// Registers a hosted service that IsHostedServiceRegistered can find.
        /// </summary>
        public static IServiceCollection AddDetectableHostedService<T>(this IServiceCollection services) where T : class, IHostedService
        {
            services.AddHostedService<T>();
            services.AddSingleton<DetectableHostedService<T>>();
            return services;
        }

        /// <summary>
        /// Whether T was registered with AddDetectableHostedService, without starting it.
        /// </summary>
        public static bool IsHostedServiceRegistered<T>(this IServiceProvider serviceProvider) where T : class, IHostedService =>
            serviceProvider.GetService<DetectableHostedService<T>>() is not null;
    }
}

namespace Jalvavik.Api.Core.Validation
{
    /// <summary>
    /// The value, where present, must be a UUID string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class UuidAttribute : ValidationAttribute
    {
        public UuidAttribute() : base("The field {0} must be a UUID.")
        {
        }

        public override bool IsValid(object? value) => value is null || (value is string text && Guid.TryParse(text, out _));
    }
}
