using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace QuareLia.Windows.Controller;

/// <summary>REST client of the hosted platform. It handles the PKCE code exchange,
/// refresh rotation, logout and account deletion. It reads the subscription, quota,
/// user and legal status, and confirms a billing reconcile after checkout.
/// Sent bodies are camelCase, and responses decode case-insensitively. No process log
/// line carries a secret.</summary>
internal sealed class BackendClient
{
    // Wire names are camelCase; responses are matched case-insensitively on read.
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The handed-in client is used as is; this class never disposes it, so its lifetime stays with
    /// the caller.
    /// </summary>
    HttpClient http;
    readonly Uri baseUri;
    readonly FailureTransitionTracker requestFailures = new();

    /// <summary><paramref name="baseUri"/> is the REST origin. The request paths in
    /// <see cref="SendAsync"/> resolve against it.</summary>
    public BackendClient(Uri baseUri, HttpClient http)
    {
        this.http = http;
        this.baseUri = new Uri(baseUri.AbsoluteUri.TrimEnd('/') + "/");
    }

    /// <summary>Exchanges the extension handoff code and the PKCE verifier at
    /// /auth/extension/token. When <paramref name="device"/> is given, it is sent for
    /// device admission. A full device limit answers with 409 DEVICE_LIMIT_REACHED.</summary>
    internal Task<BackendTokens> ExchangeCodeAsync(string code, string verifier, CancellationToken token, SignInDevice? device = null)
    {
        // The dictionary lets the device fields be left out entirely rather than sent as nulls.
        var body = new Dictionary<string, object?>
        {
            ["code"] = code,
            ["codeVerifier"] = verifier,
        };
        if (device is not null)
        {
            body["installId"] = device.InstallId;
            body["platform"] = device.Platform;
            // A null name is omitted from the body, never sent as a JSON null.
            if (device.Name is not null) body["deviceName"] = device.Name;
        }
        return SendJsonAsync<BackendTokens>("auth/extension/token", body, bearer: null, token);
    }

    /// <summary>Polls /auth/extension/poll with the PKCE verifier. It returns the code
    /// once one is ready. A pending answer carries no `code` field and reads as null.</summary>
    internal async Task<string?> PollSignInAsync(string verifier, CancellationToken token)
    {
        // A pending answer decodes to a PendingCode whose Code is null, so the caller sees null
        // and keeps polling.
        var response = await SendJsonAsync<PendingCode>("auth/extension/poll",
            new { codeVerifier = verifier }, bearer: null, token);
        return response.Code;
    }

    /// <summary>Confirms sign-in on this device at /auth/extension/connected. The body
    /// carries the verifier, and the bearer is the session's access token.</summary>
    internal async Task ConfirmSignInAsync(string verifier, string bearer, CancellationToken token)
    {
        using var response = await SendAsync("auth/extension/connected", HttpMethod.Post,
            new { codeVerifier = verifier }, bearer, token);
    }

    /// <summary>Rotates the session at /user/refresh-token. The body carries the
    /// camelCase refreshToken, and new tokens come back.</summary>
    internal Task<BackendTokens> RefreshAsync(string refreshToken, CancellationToken token = default)
    {
        return SendJsonAsync<BackendTokens>(
            "user/refresh-token", new { refreshToken }, bearer: null, token);
    }

    /// <summary>Logs out at /user/logout and closes the refresh session named in the
    /// body.</summary>
    internal async Task LogoutAsync(string refreshToken, string bearer, CancellationToken token = default)
    {
        using var response = await SendAsync("user/logout", HttpMethod.Post, new { refreshToken }, bearer, token);
    }

    /// <summary>Deletes the authenticated account at /user. The bearer is required, and
    /// the body is <c>{"confirmEmail":"…"}</c>.</summary>
    internal async Task DeleteAccountAsync(string confirmEmail, string bearer, CancellationToken token = default)
    {
        using var response = await SendAsync("user", HttpMethod.Delete, new { confirmEmail }, bearer, token);
    }

    /// <summary>Reads the subscription from /billing/subscription.</summary>
    internal Task<BackendSubscription> GetSubscriptionAsync(string bearer, CancellationToken token = default)
    {
        return SendJsonAsync<BackendSubscription>(
            "billing/subscription", body: null, bearer, token, HttpMethod.Get);
    }

    /// <summary>Reads the free tier's quota from /llm/quota.</summary>
    internal Task<FreeQuota> GetQuotaAsync(string bearer, CancellationToken token = default)
    {
        return SendJsonAsync<FreeQuota>(
            "llm/quota", body: null, bearer, token, HttpMethod.Get);
    }

    /// <summary>Claims the free offer at /llm/quota/popup. The event id and its claim
    /// token ride the request.</summary>
    internal Task<FreePopupClaim> PopupAsync(string eventId, string claimToken, string bearer)
    {
        // This call takes no cancellation token, so it runs until the request finishes or the
        // client's own timeout fires.
        return SendJsonAsync<FreePopupClaim>("llm/quota/popup",
            new { id = eventId, claimToken }, bearer, CancellationToken.None);
    }

    /// <summary>Reports desktop foreground activity. Best-effort by design: no retry
    /// and no state transition.</summary>
    internal async Task RecordForegroundAsync(string bearer)
    {
        // Any failure still throws to the caller; best-effort here only means this method adds no
        // retry of its own.
        using var response = await SendAsync("user/upgrade-emails/activity", HttpMethod.Post,
            null, bearer, CancellationToken.None);
    }

    /// <summary>GET /user/me: reads the signed-in user.</summary>
    internal Task<BackendUser> GetUserAsync(string bearer, CancellationToken token = default)
    {
        return SendJsonAsync<BackendUser>(
            "user/me", body: null, bearer, token, HttpMethod.Get);
    }

    /// <summary>GET /legal/status: reads the consent status.</summary>
    internal Task<BackendLegalStatus> GetLegalStatusAsync(string bearer, CancellationToken token = default)
    {
        return SendJsonAsync<BackendLegalStatus>(
            "legal/status", body: null, bearer, token, HttpMethod.Get);
    }

    /// <summary>Asks the server to reconcile billing after a checkout.</summary>
    internal async Task ReconcileAsync(string bearer, CancellationToken token = default)
    {
        using var response = await SendAsync("billing/reconcile", HttpMethod.Post, body: null, bearer, token);
    }

    /// <summary>Whether an HTTP response carries the server's stable
    /// device-limit conflict code.</summary>
    static async Task<bool> IsDeviceLimitAsync(HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            // The whole error body is read as a string. An empty or non-JSON body throws
            // JsonException, which the catch below turns into false.
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
            // TryGetProperty throws on anything but an object, so the kind is checked first.
            var root = body.RootElement;
            return root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("code", out var code)
                && code.ValueKind == JsonValueKind.String
                && code.GetString() == "DEVICE_LIMIT_REACHED";
        }
        catch (Exception exception) when (exception is JsonException
            or HttpRequestException or IOException
            || (exception is OperationCanceledException && !token.IsCancellationRequested))
        {
            // A cancellation of the caller's own token is not caught here, so it propagates from
            // the 409 path as cancellation.
            return false; // body unreadable: a plain conflict
        }
    }

    /// <summary>The one decoded send. JSON goes out (POST by default), and the typed
    /// model comes back, decoded case-insensitively.</summary>
    async Task<T> SendJsonAsync<T>(
        string path,
        object? body,
        string? bearer,
        CancellationToken token,
        HttpMethod? method = null)
    {
        // SendAsync has already thrown on any non-2xx status, so only success bodies reach the
        // decoder.
        var response = await SendAsync(path, method ?? HttpMethod.Post, body, bearer, token);
        try
        {
            // A body of the literal JSON null decodes to null and is treated like an invalid
            // response.
            return await response.Content.ReadFromJsonAsync<T>(Json, token)
                ?? throw new BackendException(null);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            // Only the path and the model type name are logged, never the body, which may hold
            // tokens.
            DevelopmentDiagnostics.Error("backend.decode", "invalid_response", $"path=/{path} response={typeof(T).Name}");
            throw new BackendException(null, exception);
        }
        finally { response.Dispose(); }
    }

    /// <summary>Shared request shape. Success is any 2xx status. Every other status
    /// throws BackendException, and a 409 DEVICE_LIMIT_REACHED is flagged
    /// IsDeviceLimit. When `token` is set, cancellation propagates as cancellation and
    /// is never wrapped. No process log line carries a secret.</summary>
    async Task<HttpResponseMessage> SendAsync(
        string path,
        HttpMethod method,
        object? body,
        string? bearer,
        CancellationToken token)
    {
        var requestStarted = Stopwatch.GetTimestamp();
        var operation = $"{method.Method} /{path}";
        // The tracker keeps a failing operation from logging its request line again on every retry
        // while the failure is still active.
        if (!requestFailures.IsActive(operation))
            DevelopmentDiagnostics.DebugLine($"→ {operation}");
        using var request = new HttpRequestMessage(method, new Uri(baseUri, path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearer is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
            request.Content = JsonContent.Create(body, mediaType: null, Json);
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, and the body is streamed later.
            // This is why the callers must dispose the response.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // This rethrow comes before the general catch, so a cancelled caller is never logged
            // as a request failure.
            throw; // cancellation, not a network failure
        }
        catch (Exception exception)
        {
            // The tracker logs a failure only on entering a new failure state. Repeated identical
            // failures stay quiet until a success recovers the operation.
            if (requestFailures.Enter(operation, exception.GetType().Name))
                DevelopmentDiagnostics.Failure(
                    "backend.request", exception, requestStarted,
                    $"method={method.Method} path=/{path}");
            throw;
        }
        if (!response.IsSuccessStatusCode)
        {
            // The status is captured before the finally block, because the response is disposed
            // before the exception is built.
            var status = response.StatusCode;
            bool deviceLimit;
            try
            {
                deviceLimit = response.StatusCode == System.Net.HttpStatusCode.Conflict
                    && await IsDeviceLimitAsync(response, token);
            }
            finally { response.Dispose(); }
            // A device-limit conflict skips the failure tracker, so it never enters or logs a
            // failure state.
            if (deviceLimit)
                throw new BackendException(status) { IsDeviceLimit = true }; // device admission, a normal outcome
            // The failure key includes the status code, so a change such as 500 to 503 counts as a
            // new transition and is logged again.
            if (requestFailures.Enter(operation, $"http-{(int)status}"))
                DevelopmentDiagnostics.ErrorLine($"backend HTTP {(int)status} for /{path}");
            throw new BackendException(status);
        }
        DevelopmentDiagnostics.DebugLine($"← {(int)response.StatusCode} /{path}");
        // The recovered line is logged once, only when this operation was previously in a failure
        // state.
        if (requestFailures.Recover(operation))
            DevelopmentDiagnostics.State(
                "backend.request", "recovered", $"operation={operation.Replace(' ', '_')}");
        // Ownership passes to the caller, who must dispose the response.
        return response;
    }

    sealed record PendingCode(string? Code);
}
