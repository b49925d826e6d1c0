/*
 * Removes configured actions, named as "TypeName.MethodName", from the default Swagger options'
 * generated documents while still applying any earlier inclusion predicate.
 */
using System.Linq;
using Microsoft.Extensions.Options;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Jalvavik.Api.Auth.Identity;

public class SwaggerGenOptionsPostConfiguration(string[] excludedActions) : IPostConfigureOptions<SwaggerGenOptions>
{
    private readonly string[] _excludedActions = excludedActions;

    public void PostConfigure(string name, SwaggerGenOptions options)
    {
        if (name == Options.DefaultName)
        {
            // Captured before replacement so the new predicate chains to it; a missing one counts
            // as true.
            var oldPredicate = options.SwaggerGeneratorOptions.DocInclusionPredicate;

            options.SwaggerGeneratorOptions.DocInclusionPredicate = (docName, apiDesc) =>
            {
                if(apiDesc.TryGetMethodInfo(out var mi ))
                {
                    // Method Get on UsersController is checked as "UsersController.Get".
                    return
                        !_excludedActions
                            .Contains($"{mi.DeclaringType?.Name}.{mi.Name}")
                        && (oldPredicate?.Invoke(docName, apiDesc) ?? true);
                }
                else
                    return oldPredicate?.Invoke(docName, apiDesc) ?? true;
            };
        }
    }
}
