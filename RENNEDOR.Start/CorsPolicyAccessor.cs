/*
 * Hands out CORS policies from the configured CorsOptions, either by name or under the default
 * policy name. The options value is read once, when the accessor is constructed.
 */
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.Extensions.Options;
using RENNEDOR.Start.Models;
using System;

public class CorsPolicyAccessor : ICorsPolicyAccessor
{
    private readonly CorsOptions corsOptions;
        
    public CorsPolicyAccessor(IOptions<CorsOptions> options)
    {
        if (options == null) {
            throw new ArgumentNullException(nameof(options));
        }
        this.corsOptions = options.Value;
    }

    public CorsPolicy GetPolicy()
        => this.corsOptions.GetPolicy(this.corsOptions.DefaultPolicyName);

    public CorsPolicy GetPolicy(string name) 
        => this.corsOptions.GetPolicy(name);
}
