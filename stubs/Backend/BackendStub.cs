// Stands in for the product's server on this machine: the REST API (REST_API_BASE_URL), the web
// app's login page (WEB_APP_BASE_URL) and the manifest origin (WINDOWS_MANIFEST_URL), all on one
// loopback origin. It serves only the calls the app makes, in the shapes its callers read.
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.FileProviders;

namespace QuareLia.Stubs.Backend;

/// <summary>A running stand-in server bound to 127.0.0.1. REST calls and the web pages sit at
/// <see cref="BaseUri"/>, the manifest folder under <see cref="ManifestUri"/>.</summary>
public sealed class BackendStub : IAsyncDisposable
{
    const string Usage = "usage: Backend --port N [--manifest DIR] [--device-limit N] [--plan pro|trial|free|expired]";
    readonly WebApplication app;

    public StubState State { get; }
    public Uri BaseUri { get; }
    public Uri RestApiUri => BaseUri;
    public Uri WebAppUri => BaseUri;
    public Uri ManifestUri => new(BaseUri, "manifest/");

    BackendStub(WebApplication app, StubState state, Uri baseUri) { this.app = app; State = state; BaseUri = baseUri; }

    public static async Task<int> Main(string[] args)
    {
        int port = -1;
        string? manifest = null;
        var state = new StubState();
        for (var i = 0; i < args.Length; i += 2)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--port" when int.TryParse(value, out var p): port = p; break;
                case "--manifest" when value is not null: manifest = value; break;
                case "--device-limit" when int.TryParse(value, out var n): state.DeviceLimit = n; break;
                case "--plan" when value is not null: state.Plan = value; break;
                default: Console.Error.WriteLine(Usage); return 2;
            }
        }
        if (port < 0) { Console.Error.WriteLine(Usage); return 2; }
        await using var stub = await StartAsync(port, manifest, state);
        Console.WriteLine($"REST_API_BASE_URL={stub.RestApiUri}");
        Console.WriteLine($"WEB_APP_BASE_URL={stub.WebAppUri}");
        Console.WriteLine($"WINDOWS_MANIFEST_URL={stub.ManifestUri}");
        await stub.app.WaitForShutdownAsync();
        return 0;
    }

    /// <summary>Starts the stand-in on 127.0.0.1:<paramref name="port"/> (0 picks a free port),
    /// serving <paramref name="manifestDir"/> as the manifest origin when given.</summary>
    public static async Task<BackendStub> StartAsync(int port = 0, string? manifestDir = null, StubState? state = null)
    {
        state ??= new StubState();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        if (manifestDir is not null)
            app.UseStaticFiles(new StaticFileOptions
            {
                FileProvider = new PhysicalFileProvider(Path.GetFullPath(manifestDir)),
                RequestPath = "/manifest",
                ServeUnknownFileTypes = true,
                DefaultContentType = "application/octet-stream",
            });
        Map(app, state);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new BackendStub(app, state, new Uri(address.TrimEnd('/') + "/"));
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    static string? Bearer(HttpRequest request)
        => request.Headers.Authorization.ToString() is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    static string Redirect(string to, params (string Name, string Value)[] query)
        => to + (to.Contains('?') ? "&" : "?") + string.Join('&', query.Select(q => q.Name + "=" + Uri.EscapeDataString(q.Value)));

    static void Map(WebApplication app, StubState state)
    {
        var unauthorized = Results.StatusCode(401);
        bool Authorized(HttpRequest request) => state.Authorized(Bearer(request));

        // The web app: login sends the browser on to the redirect with a code and the state it was given.
        app.MapGet("/login", ([FromQuery(Name = "code_challenge")] string? challenge, [FromQuery(Name = "state")] string? loginState,
            [FromQuery(Name = "redirect_uri")] string? redirect, [FromQuery(Name = "install_id")] string? installId) =>
            challenge is null || loginState is null || redirect is null
                ? Results.BadRequest()
                : Results.Redirect(Redirect(redirect, ("code", state.BeginLogin(challenge, loginState, installId)), ("state", loginState))));
        // Checkout: the account becomes Pro and the browser returns to the app.
        app.MapGet("/plan-and-billing", ([FromQuery(Name = "redirect_uri")] string? redirect) =>
        {
            state.Apply(new StubState.Settings(Plan: "pro"));
            return redirect is null ? Results.Ok() : Results.Redirect(redirect);
        });

        // Sign-in handoff, session and account.
        app.MapPost("/auth/extension/poll", ([FromBody] Body body) =>
            Results.Json(body.CodeVerifier is { } verifier && state.Poll(verifier) is { } code ? new { code } : (object)new { }));
        app.MapPost("/auth/extension/token", ([FromBody] Body body) => state.Exchange(body.Code, body.CodeVerifier, body.InstallId) switch
        {
            (200, var tokens) => Results.Json(tokens),
            (409, _) => Results.Json(new { code = "DEVICE_LIMIT_REACHED" }, statusCode: 409),
            var (status, _) => Results.Json(new { code = "invalid_grant" }, statusCode: status),
        });
        app.MapPost("/auth/extension/connected", (HttpRequest request, [FromBody] Body body) =>
            !Authorized(request) ? unauthorized : body.CodeVerifier is { } v && state.Connected(v) ? Results.NoContent() : Results.NotFound());
        app.MapPost("/user/refresh-token", ([FromBody] Body body) => state.Refresh(body.RefreshToken) is { } tokens ? Results.Json(tokens) : unauthorized);
        app.MapPost("/user/logout", (HttpRequest request, [FromBody] Body body) =>
        {
            if (!Authorized(request)) return unauthorized;
            state.Logout(body.RefreshToken, Bearer(request)!);
            return Results.NoContent();
        });
        app.MapDelete("/user", (HttpRequest request, [FromBody] Body body) =>
            !Authorized(request) ? unauthorized : state.Delete(body.ConfirmEmail) ? Results.NoContent() : Results.BadRequest());
        app.MapGet("/user/me", (HttpRequest request) =>
            Authorized(request) ? Results.Json(new { email = state.Email, firstName = state.FirstName, lastName = state.LastName }) : unauthorized);
        app.MapGet("/billing/subscription", (HttpRequest request) => Authorized(request) ? Results.Json(state.Subscription()) : unauthorized);
        app.MapPost("/billing/reconcile", (HttpRequest request) => Authorized(request) ? Results.NoContent() : unauthorized);
        app.MapGet("/legal/status", (HttpRequest request) => Authorized(request) ? Results.Json(new { upToDate = state.LegalUpToDate }) : unauthorized);
        app.MapPost("/user/upgrade-emails/activity", (HttpRequest request) => Authorized(request) ? Results.NoContent() : unauthorized);
        app.MapGet("/llm/quota", (HttpRequest request) => Authorized(request) ? Results.Json(state.Quota()) : unauthorized);
        app.MapPost("/llm/quota/popup", (HttpRequest request, [FromBody] Body body) =>
            !Authorized(request) ? unauthorized : state.Popup(body.Id, body.ClaimToken) is { } claimToken ? Results.Json(new { claimToken }) : Results.Conflict());
        app.MapGet("/health", () => Results.Json(new { status = "ok" }));

        // Suggestions: a reply computed from the request, or the status the stand-in was told to give.
        app.MapPost("/llm/suggestions", (HttpRequest request, JsonElement body) =>
        {
            if (!Authorized(request)) return unauthorized;
            var ask = body.Deserialize<Suggest>(JsonSerializerOptions.Web);
            if (ask?.Type is not ("completion" or "proactive" or "correction" or "rephrase")) return Results.BadRequest();
            var blocked = new { quota = state.Quota(), code = "account_blocked", suggestionId = (string?)null };
            switch (state.SuggestionStatus)
            {
                case 401: return unauthorized;
                case 402: return Results.Json(blocked, statusCode: 402);
                case 429:
                    var now = DateTimeOffset.UtcNow;
                    var resetsAt = state.CapResetsAt ?? (state.Cap == "monthly" ? new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, TimeSpan.Zero).AddMonths(1) : now.AddDays(1));
                    return Results.Json(new { cap = state.Cap, resetsAt = resetsAt.ToString("O"), code = state.CapCode }, statusCode: 429);
            }
            if (!state.MayGenerate(ask.Type)) return Results.Json(blocked, statusCode: 402);
            var draft = ask.Draft ?? "";
            var content = ask.Type switch
            {
                "correction" => Replies.Correct(draft),
                "rephrase" => Replies.Rephrase(draft, ask.RephraseMode),
                "proactive" => Replies.Proactive(ask.Context, ask.LastMessage, ask.ReplyTarget),
                _ => Replies.Complete(draft, ask.Context, ask.LastMessage),
            };
            var id = state.Delivered(ask.Type, body);
            int prompt = Replies.Words(draft + " " + ask.Context).Count, completion = Replies.Words(content).Count;
            return Results.Json(new
            {
                choices = new[] { new { message = new { content } } },
                usage = new { promptTokens = prompt, completionTokens = completion, totalTokens = prompt + completion },
                suggestionId = id,
                completionShape = ask.Type == "completion" ? "continuation" : null,
            });
        });
        app.MapPost("/llm/applied", (HttpRequest request, JsonElement body) =>
        {
            if (!Authorized(request)) return unauthorized;
            state.Applied(body);
            return Results.NoContent();
        });
        app.MapPost("/llm/events", (HttpRequest request, JsonElement body) =>
        {
            if (!Authorized(request)) return unauthorized;
            state.Event(body);
            return Results.NoContent();
        });

        // Control, for tests and runs: what was recorded, the switches, expiring the sessions' access tokens.
        app.MapGet("/_stub/log", () => Results.Json(state.Log()));
        app.MapPost("/_stub/settings", ([FromBody] StubState.Settings settings) =>
        {
            state.Apply(settings);
            return Results.Json(new { state.Plan, state.DeviceLimit, state.LegalUpToDate, state.SuggestionStatus, state.Cap, state.CapResetsAt, state.CapCode, state.Limits, state.Used });
        });
        app.MapPost("/_stub/expire-tokens", () => { state.ExpireAccessTokens(); return Results.NoContent(); });
    }

    /// <summary>The fields of the app's request bodies that the stand-in reads.</summary>
    sealed record Body(string? Code, string? CodeVerifier, string? InstallId, string? RefreshToken, string? ConfirmEmail, string? Id, string? ClaimToken);

    sealed record Suggest(string Type, string? Draft, string? Context, string? LastMessage, string? ReplyTarget, string? RephraseMode);
}
