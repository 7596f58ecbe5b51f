// Stand-in for a HashiCorp Vault server, which cannot be had here: userpass login and KV v2 reads
// for a seed JSON of { "users": { name: password }, "secrets": { path: object } }.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;

namespace VaultServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Start(JsonNode.Parse(File.ReadAllText(args[0])), args[1..]).WaitForShutdown();
        }

        public static WebApplication Start(JsonNode seed, params string[] args)
        {
            var app = WebApplication.Create(args);
            var tokens = new ConcurrentDictionary<string, string>();

            app.MapPost("/v1/auth/userpass/login/{username}", async (string username, HttpRequest request) =>
            {
                // VaultSharp sends its JSON as text/plain.
                var body = await JsonNode.ParseAsync(request.Body);
                var password = (string)seed["users"][username];
                if (password == null || password != (string)body["password"])
                {
                    return Results.BadRequest(new { errors = new[] { "invalid credentials" } });
                }

                var token = Guid.NewGuid().ToString("N");
                tokens[token] = username;
                return Results.Json(new { auth = new { client_token = token } });
            });

            app.MapGet("/v1/kv/data/{**path}", (string path, HttpRequest request) =>
            {
                // Any issued token may read every secret in this stub and never expires, unlike
                // Vault, which checks the token's policies and lease.
                if (!tokens.ContainsKey(request.Headers.Authorization.ToString().Replace("Bearer ", "")))
                {
                    return Results.StatusCode(403);
                }

                var secret = seed["secrets"][path];
                // The reply holds only data.data, without the metadata block of Vault's KV v2
                // read.
                return secret == null ? Results.NotFound() : Results.Json(new { data = new { data = secret } });
            });

            app.Start();
            return app;
        }
    }
}
