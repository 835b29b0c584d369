/*
 * Declares access to CORS policies, either the default one or one chosen by name.
 */
using Awesome.Net.WritableOptions;
using Microsoft.AspNetCore.Cors.Infrastructure;
using NSwag;
using Obsarix.Lib;

namespace RENNEDOR.Start.Models
{
    public interface ICorsPolicyAccessor
    {
        CorsPolicy GetPolicy();
        CorsPolicy GetPolicy(string name);
    }
}
