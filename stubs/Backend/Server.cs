// Backend replacement: starts the stand-in for CalvaTo's backend server (ASP.NET Core minimal API
// under /mob/), with sign-in, the bearer token check and one log line per answered request.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Backend
{
    public static class Server
    {
        public const string ProblemPrefix = "tag:zaldazo.fi,2017:BrarolixMobile/problem/";

        /// <summary>
        /// Starts the server on url (port 0 takes a free port; app.Urls tells the one taken) with
        /// the state read from dataFile. Stop it with StopAsync or DisposeAsync.
        /// </summary>
        public static WebApplication Start(string url, string dataFile)
        {
            var state = State.Load(dataFile);
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls(url);
            builder.Services.AddSingleton(state);
            var app = builder.Build();
            app.Use(async (ctx, next) =>
            {
                await next();
                var user = ctx.Items["signIn"] as string;
                Console.WriteLine($"{ctx.Request.Method} {ctx.Request.Path}{ctx.Request.QueryString} {ctx.Response.StatusCode}" + (user != null ? " user=" + user : ""));
            });
            app.Use(async (ctx, next) =>
            {
                var path = ctx.Request.Path.Value;
                if (path.StartsWith("/mob/") && path != "/mob/auth" && !path.StartsWith("/mob/app/"))
                {
                    string auth = ctx.Request.Headers.Authorization;
                    string user = null;
                    lock (state)
                    {
                        if (auth != null && auth.StartsWith("Bearer "))
                        {
                            state.Sessions.TryGetValue(auth.Substring("Bearer ".Length), out user);
                        }
                    }
                    if (user == null)
                    {
                        await Problem(401, "unauthorized", "Istunto on vanhentunut", "Kirjaudu uudelleen").ExecuteAsync(ctx);
                        return;
                    }
                    ctx.Items["user"] = user;
                }
                await next();
            });
            app.MapPost("/mob/auth", (SignInRequest r, HttpContext ctx) =>
            {
                lock (state)
                {
                    return SignIn(state, r, ctx);
                }
            });
            app.MapGet("/mob/app/version", () =>
            {
                lock (state)
                {
                    return Reply(state.AppVersion);
                }
            });
            Api.Map(app, state);
            RoutesApi.Map(app, state);
            ExceptionsApi.Map(app, state);
            AppUpdate.Map(app, state);
            MessagesApi.Map(app, state);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        public static State GetState(WebApplication app)
        {
            return app.Services.GetRequiredService<State>();
        }

        public class SignInRequest
        {
            public string UserIdent { get; set; }
            public string Password { get; set; }
            public string DeviceToken { get; set; }
        }

        private static IResult SignIn(State state, SignInRequest r, HttpContext ctx)
        {
            ctx.Items["signIn"] = r.UserIdent;
            var user = state.Users.Find(u => u.Ident == r.UserIdent && u.Password == r.Password);
            if (user == null)
            {
                return Problem(401, "invalid-credentials", "Väärä käyttäjätunnus tai salasana", "Käyttäjätunnus tai salasana ei kelpaa");
            }
            var token = Guid.NewGuid().ToString("N");
            state.Sessions[token] = user.Ident;
            user.DeviceToken = string.IsNullOrEmpty(r.DeviceToken) ? Guid.NewGuid().ToString("N") : r.DeviceToken;
            return Reply(new
            {
                bearerToken = token,
                deviceToken = user.DeviceToken,
                swupdateUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/mob/app/version",
                servicePhone = state.ServicePhone,
                isDriver = user.IsDriver,
                isTerminalUser = user.IsTerminalUser
            });
        }

        /// <summary>
        /// The reply is written to text here, so it is read while the caller holds the state lock.
        /// </summary>
        public static IResult Reply(object body, int status = 200)
        {
            return Results.Content(JsonSerializer.Serialize(body, State.Options), "application/json", null, status);
        }

        /// <summary>
        /// A problem document as the app reads it: type, title, detail and status.
        /// </summary>
        public static IResult Problem(int status, string type, string title, string detail)
        {
            var problem = new Dictionary<string, object>
            {
                { "type", ProblemPrefix + type },
                { "title", title },
                { "detail", detail },
                { "status", status }
            };
            return Results.Content(JsonSerializer.Serialize(problem, State.Options), "application/problem+json", null, status);
        }
    }
}
