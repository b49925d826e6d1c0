/*
 * Registers monitoring, the audit singleton, the auth services built from the example configurator
 * and permissions, the auth jobs, controllers and Swagger. It then builds the app and maps the
 * controllers before adding the auth middleware.
 */
using Example;
using Jalvavik.Api.Audit;
using Jalvavik.Api.Audit.Abstract;
using Jalvavik.Api.Auth.Identity.Dependency;
using Jalvavik.Api.Auth.Identity.Filter;
using Jalvavik.Monitoring.Extensions;
using Microsoft.OpenApi.Models;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddMonitoring();
builder.Services.AddSingleton<IAuditService>(AuditService.Instance);
builder.Services.AddApiAuth<ExampleConfigurator, ExamplePermissions>();
builder.Services.AddApiAuthJobs();
builder.Services.AddControllers();
builder.Services.AddSwaggerGen(o =>
{
    o.OperationFilter<AuthApiSwaggerHeaderParameterFilter>();
    // These header names match the ApiToken and ApiKey schemes, so Swagger UI can send either
    // credential.
    o.AddSecurityDefinition("ApiToken", new OpenApiSecurityScheme { Type = SecuritySchemeType.ApiKey, Name = "x-api-token", In = ParameterLocation.Header });
    o.AddSecurityDefinition("ApiKey", new OpenApiSecurityScheme { Type = SecuritySchemeType.ApiKey, Name = "x-api-key", In = ParameterLocation.Header });
});

var app = builder.Build();
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();
app.UseApiAuth();
app.Run();

/// <summary>Entry point, visible to the tests' host factory.</summary>
public partial class Program;
