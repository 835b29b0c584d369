// Stand-in for the My Obsarix sign-in service (which cannot be had here): api/user/authenticate/
// answers for the access tokens listed in the JSON file given at the start, an array of
// { "token", "full_name", "email", "is_paid_for", "organizations": [{ "Name", ... }] }; any other
// token gets the status "failure".
// Start: dotnet run --project stubs/MyObsarix -- --urls http://127.0.0.1:5098 --tokens tokens.json
// and point RENNEDOR.start at it with the environment variable MYOBSARIX_URL=http://127.0.0.1:5098/
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

namespace MyObsarix.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Create(args).Run();
        }

        public static WebApplication Create(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var users = JsonNode.Parse(File.ReadAllText(app.Configuration["tokens"] ?? throw new ArgumentException("--tokens is required"))).AsArray()
                .ToDictionary(u => (string)u["token"], u => u.AsObject());

            app.MapGet("/api/user/authenticate/", (string accessToken, string caller) =>
            {
                if (accessToken == null || !users.TryGetValue(accessToken, out var user))
                {
                    return Results.Json(new { status = "failure" });
                }
                var answer = JsonNode.Parse(user.ToJsonString()).AsObject();
                answer.Remove("token");
                answer["status"] = "success";
                return Results.Content(answer.ToJsonString(), "application/json");
            });
            return app;
        }
    }
}
